/*
 * A COM-visible wrapper around one timestamp token. Load keeps the raw bytes, decodes them as
 * UTF-8 text and asks the TSA ActiveX control, hosted in a temporary TsaHostForm, for each field.
 * Those fields fill the read-only properties and the parsed certificate. Both Verify overloads
 * hand the stored raw bytes to a shared provider, so Load must run first. Each public call records
 * its outcome through SetLastError.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Gx.Utility;

namespace SynoVel.Tsa
{
    /// <summary>
    /// 时间戳包装
    /// </summary>
    [Guid("1A70BF80-2176-4FEA-BD42-DDD4213B8CFC")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComDefaultInterface(typeof(ITsa))]
    [ComVisible(true)]
    public class GxTsa : EnableError, ITsa
    {
        /// <summary>
        /// Static, so every instance shares one provider for verification.
        /// </summary>
        private static readonly GxTsaDateTimeProvider Validator = new GxTsaDateTimeProvider();

        private byte[] _rawBytes;

        /// <summary>
        /// 加载指定的时间戳内容并进行解析
        /// </summary>
        /// <param name="bytes">时间戳内容</param>
        public Error Load(byte[] bytes)
        {
            // Stored before parsing, so Verify uses these bytes even when the parsing below fails.
            _rawBytes = bytes;
            try
            {
                var timestamp = Encoding.UTF8.GetString(bytes);

                using (var hostForm = new TsaHostForm())
                {
                    var tsaClient = hostForm.TsaActiveX;

                    SerialNumber = tsaClient.SOF_GetTimeStampInfo(timestamp, 5);
                    Signature = tsaClient.SOF_GetTimeStampInfo(timestamp, 2);
                    SignDateTime = tsaClient.SOF_GetTimeStampInfo(timestamp, 1);
                    HashAlgorithm = tsaClient.SOF_GetTimeStampInfo(timestamp, 4);
                    Hash = tsaClient.SOF_GetTimeStampInfo(timestamp, 6);
                    CertificateBase64 = tsaClient.SOF_GetTimeStampInfo(timestamp, 3);
                    // A CertificateBase64 that is not valid Base64, or a certificate that cannot
                    // be read, throws into the catch. Properties already assigned above keep their
                    // new values.
                    Certificate = new X509Certificate2(Convert.FromBase64String(CertificateBase64));

                }
                return SetLastError(Error.Ok);
            }
            catch (Exception ex)
            {
                // Only the exception message is kept, not the stack trace.
                return SetLastError(Error.Unknown, ex.Message);
            }
        }

        /// <summary>
        /// 验证保存在指定路径下的文件是否合法
        /// </summary>
        /// <param name="filename">指定的文件路径</param>
        /// <returns>是否有效</returns>
        public Error Verify(string filename)
        {
            return SetLastError(Validator.Verify(filename, _rawBytes));
        }

        /// <summary>
        /// 验证指定的数据是否合法
        /// </summary>
        /// <param name="pdfSigner">指定的数据</param>
        /// <returns>是否有效</returns>
        public Error Verify(IPdfSigner pdfSigner)
        {
            return SetLastError(Validator.Verify(pdfSigner, _rawBytes));
        }

        /// <summary>
        /// 时间戳序列号
        /// </summary>
        public string SerialNumber { get; private set; }

        /// <summary>
        /// 签名
        /// </summary>
        public string Signature { get; private set; }

        /// <summary>
        /// 签发日期
        /// </summary>
        public string SignDateTime { get; private set; }

        /// <summary>
        /// 签名算法
        /// </summary>
        public string HashAlgorithm { get; private set; }

        /// <summary>
        /// 摘要
        /// </summary>
        public string Hash { get; private set; }

        /// <summary>
        /// 证书
        /// </summary>
        public string CertificateBase64 { get; private set; }

        public X509Certificate2 Certificate { get; private set; }

        /// <summary>
        /// 获取证书信息
        /// </summary>
        /// <param name="infoType">信息类型</param>
        /// <param name="oid">扩展域类型</param>
        public string GetCertInfo(long infoType, string oid)
        {
            var cert = Certificate;
            // Each selector maps to one certificate field as shown. The value 4, and any value not
            // listed, returns an empty string. Only the extension case uses oid.
            switch (infoType)
            {
                case 0:
                    return cert.Subject;
                case 1:
                    return cert.Issuer;
                case 2:
                    return cert.GetSerialNumberString();
                case 3:
                    // Uses the invariant culture so the version number prints the same on every
                    // locale.
                    return cert.Version.ToString(CultureInfo.InvariantCulture);
                case 5:
                    return cert.NotBefore.ToString("yyyy-MM-dd");
                case 6:
                    return cert.NotAfter.ToString("yyyy-MM-dd");
                case 7:
                    var rawData = GetCertExtension(oid);
                    if(rawData == null)
                        return string.Empty;
                    // An extension that is missing or cannot be read yields an empty string
                    // instead of null.
                    return ArrayUtility.ToString(rawData);
                default:
                    return string.Empty;
            }
        }

        public byte[] GetCertExtension(string oid)
        {
            var cert = Certificate;
            // Any exception from the extension lookup, such as a malformed oid, is swallowed, and
            // the method returns null just as it does for an absent extension.
            try
            {
                var extension = cert.Extensions[oid];
                if (extension != null) return extension.RawData;
            }
            catch (Exception)
            {
            }
            return null;
        }
    }
}
