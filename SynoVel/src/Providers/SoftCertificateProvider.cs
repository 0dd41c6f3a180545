/*
 * Loads a signing certificate, a licence and a stamp image from one user-chosen file and exposes
 * them through the certificate, bitmap and signature provider interfaces. Load parses the file as
 * a sequence of length-prefixed sections. Load(IUserInformation), LoadAll and
 * LoadCertificateAndUserInformation all end in Load, and LoadAll also sets IsLoaded. Certificate,
 * Licence and StampImage are shared state that UserInformation and FetchBitmapBytes read
 * afterwards, so a load must succeed first. LoadUserInfo fills the same properties from a
 * serialized .lic file named by a serial number, and ReadSn reads a serial number through a native
 * library.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Forms;
using Gallera.Licence;
using Gx.Utility;

namespace SynoVel.Providers
{
    class SoftCertificateProvider : EnableError, ICertificateProvider, IBitmapProvider, ISignatureProvider
    {
        private const string PFXPassword = "<PFX_PASSWORD>";

        /// <summary>
        /// Native call that yields a serial number; ReadSn calls it twice, first with a null buffer
        /// to learn the needed length.
        /// </summary>
        [DllImport("HNCA_handwriteGetCertSN_Library.dll", EntryPoint = "?HNCA_handwrite_GetCertSN@@YAJPADPAJ@Z")]
        private static extern int HNCA_handwrite_GetCertSN(StringBuilder sn, ref int length);

        public Error Load()
        {
            Error error = Error.Ok;
            
            var openFileDialog = new OpenFileDialog
            {
                CheckFileExists = true,
                CheckPathExists = true,
                Filter = "签章授权认证文件 (*.gxcf)|*.gxcf|所有文件 (*.*)|*.*",
                DefaultExt = ".gxcf"
            };

            // If the dialog is not confirmed nothing is read, the properties keep their previous
            // values, and Ok is still recorded below.
            if (openFileDialog.ShowDialog()==DialogResult.OK)
            {
                // No exception is caught here, so an unreadable file, a bad length or a
                // certificate that fails to load throws out of Load.
                using var fs = File.OpenRead(openFileDialog.FileName);
                fs.Seek(0, SeekOrigin.Begin);
                var buffer = new byte[8];
                //读证书原文
                fs.Read(buffer,0,8);
                // Each section is read as an 8-byte length, after which the stream skips 8 bytes,
                // reads the payload, then skips as many bytes again as the payload is long; with a
                // first length of 100 the certificate comes from offsets 16 to 115 and the next
                // length is read at offset 216. BitConverter decodes the length in machine byte
                // order.
                var length = BitConverter.ToUInt64(buffer, 0);
                var cert = new byte[length];
                //位置增8
                fs.Position = fs.Position + 8;
                fs.Read(cert,0,(int)length);
                // The first payload is loaded as PKCS#12 data opened with the fixed PFXPassword.
                Certificate = new X509Certificate2(cert, PFXPassword);
                //位置增加证书原文的长度
                fs.Position = fs.Position + (int)length;

                //读RegisterInformation原文
                fs.Read(buffer, 0, 8);
                var length2 = BitConverter.ToUInt64(buffer, 0);
                var registerInformation = new byte[length2];
                //位置增8
                fs.Position = fs.Position + 8;
                fs.Read(registerInformation, 0, (int)length2);
                //位置增加length的长度
                fs.Position = fs.Position + (int)length2;

                //读RegisterInformationSignature
                fs.Read(buffer, 0, 8);
                var length3 = BitConverter.ToUInt64(buffer, 0);
                var registerInformationSignature = new byte[length3];
                //位置增8
                fs.Position = fs.Position + 8;
                fs.Read(registerInformationSignature, 0, (int)length3);
                //位置增加length的长度
                fs.Position = fs.Position + (int)length3;
                // The second payload is passed as the registration data and the third as its
                // signature, with Hex format and EntryProviderPublicKey validation.
                Licence = new GxLicence(null, registerInformation, registerInformationSignature,
                    RegisterInformationFormat.Hex, ValidateOptions.EntryProviderPublicKey);

                // The fourth section holds the stamp image bytes; nothing after it is read.
                fs.Read(buffer, 0, 8);
                var length4 = BitConverter.ToUInt64(buffer, 0);
                var stampImage = new byte[length4];
                //位置增8
                fs.Position = fs.Position + 8;
                fs.Read(stampImage, 0, (int)length4);
                StampImage = new StampImage(stampImage);
                
            }

            if (error != Error.Ok) return error;
            return SetLastError(Error.Ok);
        }

        #region 图片读取

        public byte[] FetchBitmapBytes()
        {
            // Needs a prior Load that set StampImage; before that StampImage is null and this
            // throws NullReferenceException.
            return StampImage.Bytes;
        }

        #endregion

        #region 证书读取

        public X509Certificate2 Certificate
        {
            get;
            private set;
        }

        public IUserInformation UserInformation
        {
            get
            {
                // A new object is built on every read, and Licence must already be set or this
                // throws.
                return new UserInformation
                {
                    Owner = Licence.Owner,
                    Certificate = Certificate
                };
            }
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
            // Records Ok without checking anything.
            return SetLastError(Error.Ok);
        }

        private Error LoadUserInfo(string sn)
        {
            // With serial number AB12 this resolves to
            // LocalApplicationData/PdfSignature/LicenceRepository/AB12.lic.
            var path = string.Format("{0}/PdfSignature/LicenceRepository/{1}.lic",
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                sn);

            // This early return and the final Ok bypass SetLastError, unlike the failures inside
            // the try.
            if (!File.Exists(path)) return Error.LicenceNotFound;

            try
            {
                var data = File.ReadAllBytes(path);

                using (var stream = new MemoryStream(data))
                {
                    // The binder limits the types the stream may create to those in the
                    // StaticCertInfo assembly.
                    var formatter = new BinaryFormatter
                    {
                        Binder = new StaticCertInfoBinder()
                    };
                    var certInfo = (KeyRegStaticLibrary.StaticCertInfo)
                                   formatter.Deserialize(stream);

                    if (!certInfo.IsValidate())
                        return SetLastError(Error.CertificateLicenceNotValid, "证书许可证无效");

                    Certificate = new X509Certificate2(certInfo.Cert);
                    // The serial number comparison ignores case, and a certificate with no serial
                    // string is rejected.
                    if (Certificate.GetSerialNumberString() == null || sn.ToLower() != Certificate.GetSerialNumberString().ToLower())
                        return SetLastError(Error.CertificateSerialNumberNotMatched, "证书许可证中证书序列号与许可证名称不匹配，请检查许可证文件是否正确命名。");

                    // Certificate is replaced by whatever FindCertificate returns, so after a
                    // failure here it is null; earlier failures leave it holding the certificate
                    // from the file.
                    Certificate = CertificateUtility.FindCertificate(Certificate);

                    if (Certificate == null)
                        return SetLastError(Error.CertificateNotInstalled, "证书许可证存在，但是证书未安装到系统中。");

                    // The licence id is the hex form of SerialID, and the owner fields are copied
                    // from the certificate info.
                    Licence = new GxLicence(ArrayUtility.ToHex(certInfo.SerialID), new OwnerInformation
                    {
                        Company = certInfo.Company,
                        Direction = certInfo.Direction,
                        ExtraInfo = certInfo.ExtraInfo,
                        Position = certInfo.Position,
                        UserId = certInfo.UserID,
                        UserName = certInfo.UserName
                    });

                    StampImage = new StampImage(certInfo.PictureData);
                }
            }
            catch (Exception ex)
            {
                return SetLastError(Error.Unknown, ex.Message);
            }

            return Error.Ok;
        }

        private static Error ReadSn(ref string sn)
        {
            var len = 0;
            var ret = HNCA_handwrite_GetCertSN(null, ref len);

            // A failure is encoded in sn as "0-" plus the code for the size query, e.g. "0-5", or
            // "1-" plus the code for the second call.
            if (ret != 0)
            {
                sn = string.Format("0-{0}", ret);
                return Error.ReadSnConfigFailed;
            }

            // The second call fills a buffer sized by the length the first call reported.
            var sb = new StringBuilder(len);
            ret = HNCA_handwrite_GetCertSN(sb, ref len);
            sn = sb.ToString();
            if (ret != 0)
            {
                sn = string.Format("1-{0}", ret);
                return Error.ReadSnConfigFailed;
            }
            return Error.Ok;
        }

        #endregion

        #region 接口实现


        /// <summary>
        /// The bitmap and certificate interfaces both load through the same dialog-driven Load.
        /// </summary>
        public Error Load(IUserInformation userInformation)
        {
            return Load();
        }


        public Error LoadAll()
        {
            var error = Load();
            // IsLoaded only ever becomes true here; a later failed load does not reset it.
            if (error == Error.Ok)
                IsLoaded = true;
            return error;
        }


        public Error LoadCertificateAndUserInformation()
        {
            return LoadAll();
        }

        public bool IsLoaded { get; private set; }
        public StampImage StampImage { get; private set; }

        #endregion
    }
}
