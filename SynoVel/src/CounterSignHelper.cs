/*
 * Produces a detached countersignature file. It builds a PdfSignature from the certificate, hash,
 * stamp, user and time values, then asks the user for a target path through a save dialog. The
 * path defaults to the certificate serial number with a .gxsign extension. The signature bytes are
 * then written to that file.
 */
using System.IO;
using System.Windows.Forms;
using System.Security.Cryptography.X509Certificates;
using UKeyInfo;
using SynoVel.Providers;

namespace SynoVel
{
    /// <summary>
    /// 会签助手
    /// </summary>
    internal class CounterSignHelper
    {
        public static void CounterSign(X509Certificate2 certificate, byte[] hashedBytes, PdfStamp pdfStamp, UserInfo userInformation, DateTimeValue value, PdfSignature exportSignature)
        {
            var pdfSignature = PdfSignature.NewInstance(0, certificate, hashedBytes, pdfStamp, userInformation, value, exportSignature);
            // The dialog runs before the stream opens, so a cancelled dialog leaves no file
            // behind. FileMode.Create truncates an existing file, but OverwritePrompt has already
            // asked the user first.
            using (var fs = new FileStream(QueryFileName(certificate.GetSerialNumberString()), FileMode.Create, FileAccess.ReadWrite))
            {
                var bytes = pdfSignature.ToBytes();
                fs.Write(bytes, 0, bytes.Length);
            }
        }

        static string QueryFileName(string baseFileName)
        {
            using (var fileDialog = new SaveFileDialog
            {
                AddExtension = true,
                DefaultExt = ".gxsign",
                FileName = baseFileName + ".gxsign",
                Filter = "签章文件 (*.gxsign)|*.gxsign|All Files (*.*)|*.*",
                OverwritePrompt = true
            })
            {

                if (fileDialog.ShowDialog() == DialogResult.OK)
                    return fileDialog.FileName;
                // Any result other than OK, including closing the dialog, ends the operation with
                // CancelException instead of returning a path.
                throw new CancelException();
            }
        }
    }
}
