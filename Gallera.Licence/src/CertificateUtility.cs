using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Gx.Utility
{
    public static class CertificateUtility
    {
        /// <summary>
        /// 当前用户 My 存储中安装的同一证书，未安装时为 null。
        /// </summary>
        public static X509Certificate2 FindCertificate(X509Certificate2 certificate)
        {
            if (certificate == null) return null;
            var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            try
            {
                return store.Certificates.Find(X509FindType.FindByThumbprint, certificate.Thumbprint, false)
                    .OfType<X509Certificate2>().FirstOrDefault();
            }
            finally
            {
                store.Close();
            }
        }

        public static bool IsSameCertificate(X509Certificate2 a, X509Certificate2 b)
        {
            return a != null && b != null && a.RawData.SequenceEqual(b.RawData);
        }

        public static string ToBase64String(X509Certificate2 certificate)
        {
            return Convert.ToBase64String(certificate.RawData);
        }

        public static byte[] ToBase64Bytes(X509Certificate2 certificate)
        {
            return Encoding.ASCII.GetBytes(ToBase64String(certificate));
        }

        /// <summary>
        /// 颁发机构名称 (CN)。
        /// </summary>
        public static string ParseCa(X509Certificate2 certificate)
        {
            return certificate == null ? string.Empty : certificate.GetNameInfo(X509NameType.SimpleName, true);
        }
    }
}

namespace Gx.Utility.Debug
{
    public interface IDebugLogger
    {
        void Log(string message);
    }

    public class DebugLogger : IDebugLogger
    {
        private static readonly DebugLogger Instance = new DebugLogger();

        public static IDebugLogger GetLogger()
        {
            return Instance;
        }

        public void Log(string message)
        {
            System.Diagnostics.Trace.WriteLine(string.Format("{0:yyyy-MM-dd HH:mm:ss} {1}", DateTime.Now, message));
        }
    }
}
