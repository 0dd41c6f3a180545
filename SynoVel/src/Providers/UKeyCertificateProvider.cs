/*
 * Reads a certificate and a licence from a USB key through the Ukey and CardApi wrappers. Load
 * opens the key, reads its serial id, requires a product list containing "pdf", builds a GxLicence
 * with every owner field set to "1", and reads the certificate. TriggerValidation reruns Load,
 * then requires the certificate to be found locally and the key password check to pass.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Gallera.Licence;
using Gx.Utility;

namespace SynoVel.Providers
{
    /// <summary>
    /// Ukey证书读取器
    /// </summary>
    [ComVisible(false)]
    public class UkeyCertificateProvider : EnableError, ICertificateProvider
    {
        public Error Load()
        {
            try
            {
                // The key is disposed when this block ends, after the certificate has been read.
                using (var ukey = new Ukey(true))
                {
                    // A zero handle means the key could not be opened; its own error message is
                    // reported.
                    if (ukey.Handle == IntPtr.Zero)
                        return SetLastError(Error.ReadUkeyError, ukey.KeyErrorMessage);

                    var sn = ukey.ReadSerialId();
                    var serviceBuffer = new StringBuilder(64);
                    var res = CardApi.GetProducts(serviceBuffer);

                    // Any nonzero result, an empty list, or a list without the lowercase text
                    // "pdf" fails; Contains is case-sensitive, so "PDF" alone is rejected.
                    if (res!=0||string.IsNullOrEmpty(serviceBuffer.ToString())
                        ||!serviceBuffer.ToString().Contains("pdf"))
                    {
                        return SetLastError(Error.ReadUkeyError, "UKEY不包含该产品授权");
                    }

                    Licence = new GxLicence(sn, new OwnerInformation
                    {
                        UserId = "1",
                        UserName = "1",
                        Company = "1",
                        Direction = "1",
                        ExtraInfo = "1",
                        Position = "1"
                    });
                    Certificate = ukey.ReadCertificate();
                }
                // Only the two exception types below are turned into errors; any other exception
                // propagates to the caller.
                return SetLastError(Error.Ok);
            }
            catch (Ukey.ReadError ke)
            {
                return SetLastError(Error.ReadUkeyError, ke.Message);
            }
            catch (RegisterInformationParseException rpe)
            {
                return SetLastError(Error.LicenceNotValid, rpe.Message);
            }
        }

        public X509Certificate2 Certificate
        {
            get;
            private set;
        }

        /// <summary>
        /// 数字证书许可证
        /// </summary>
        public GxLicence Licence { get; private set; }

        /// <summary>
        /// 验证
        /// </summary>
        public Error TriggerValidation()
        {
            // Every validation reloads from the key, so Certificate and Licence are refreshed
            // first.
            var loaded = Load();
            if(loaded!=Error.Ok) return loaded;
            // The password check uses the certificate FindCertificate returns, not the one read
            // from the key; null stops with CertificateNotInstalled.
            var certificate = CertificateUtility.FindCertificate(Certificate);
            if (certificate == null) return SetLastError(Error.CertificateNotInstalled, "证书未安装或未打开HNCA");
            if (!Ukey.TriggerPassword(certificate)) return SetLastError(Error.UkeyPasswordFailed, "UKEY密码验证未通过");
            return SetLastError(Error.Ok);
        }
    }
}
