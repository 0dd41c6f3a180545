// Stand-in for the CA's seal web service (hncaSignServer.SignServer): the seals are the pictures
// (*.png, *.jpg, *.bmp) in the folder GX_SEAL_DIR (default LocalApplicationData/GxSeals), each
// named by its seal id.
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace hncaSignServer
{
    public class SignServer
    {
        private static readonly string[] Extensions = { ".png", ".jpg", ".bmp" };

        public static string Folder
        {
            get
            {
                var dir = Environment.GetEnvironmentVariable("GX_SEAL_DIR");
                return string.IsNullOrEmpty(dir)
                    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GxSeals")
                    : dir;
            }
        }

        /// <summary>"DataBegin::0::serial" then one "name V*+id" line a seal, closed by "::DataEnd".</summary>
        public string GetSealList(string serialNumber, string mac, int type)
        {
            var list = new StringBuilder("DataBegin::0::" + serialNumber);
            if (Directory.Exists(Folder))
                foreach (var file in Directory.GetFiles(Folder).Where(f => Extensions.Contains(Path.GetExtension(f).ToLowerInvariant())).OrderBy(f => f))
                    list.Append('\n').Append("印章V*+").Append(Path.GetFileNameWithoutExtension(file));
            return list.Append("::DataEnd").ToString();
        }

        /// <summary>The handle of a seal for GetBmp, "" when the folder has no such seal.</summary>
        public string GetCurSeal(string sealId, string serialNumber)
        {
            return Find(sealId) == null ? string.Empty : sealId;
        }

        public byte[] GetBmp(string curSeal)
        {
            var file = Find(curSeal);
            return file == null ? new byte[0] : File.ReadAllBytes(file);
        }

        private static string Find(string id)
        {
            if (string.IsNullOrEmpty(id) || id.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return null;
            return Extensions.Select(e => Path.Combine(Folder, id + e)).FirstOrDefault(File.Exists);
        }
    }
}
