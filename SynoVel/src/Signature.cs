/*
 * Wraps an internal PdfSignature object as the COM-visible ISignature, forwarding most members to
 * it. Validation is layered: the signature's own integrity is checked first, then the signed
 * content, then the state reported through its parent signature. Certificate details come from the
 * wrapped X509 certificate, selected by a numeric info code. The time-stamp object is built lazily
 * from the raw bytes and cached. PdfSignature must be set, by Load or by the property, before
 * other members are read, since nearly all of them dereference it.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using Gallera.Licence;
using Gx.Utility;
using SynoVel.Providers;
using SynoVel.Tsa;

namespace SynoVel
{
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("FFCDECA4-8CEE-4E88-9F3B-11FDFE03BF76")]
    [ComVisible(true)]
    public class Signature : ISignature
    {
        /// <summary>
        /// Info codes accepted by GetCertInfo; code 4 has no constant, so it falls to the default
        /// case and yields an empty string.
        /// </summary>
        private const long SubjectDnInfo = 0;
        private const long IssuerDnInfo = 1;
        private const long SerialNumberInfo = 2;
        private const long VersionNumberInfo = 3;
        private const long NotBeforeInfo = 5;
        private const long NotAfterInfo = 6;
        private const long ExtendFieldInfo = 7;

        /// <summary>
        /// Cached time-stamp object, created on the first read of Tsa that finds a RawTimestamp.
        /// </summary>
        private ITsa _tsa;

        /// <summary>
        /// 签章顺序
        /// </summary>
        public int Number => PdfSignature.Number;

        /// <summary>
        /// 签章验证状态
        /// </summary>
        public SignatureState Validation
        {
            get
            {
                // Self-validation is checked first, and anything but Valid, including Unknown,
                // reports SignatureModified before the content check runs.
                if (PdfSignature.SelfValidation != SignatureValidation.Valid)
                {
                    return SignatureState.SignatureModified;
                }

                // The content check also treats Unknown as a failure, giving ContentModified.
                if (PdfSignature.Validation != SignatureValidation.Valid)
                {
                    return SignatureState.ContentModified;
                }

                // Only when both of its own checks are Valid does the parent-based state decide
                // the result.
                return ValidationByParent;
            }
        }

        /// <summary>
        /// 被上一章验证状态
        /// </summary>
        public SignatureState ValidationByParent
        {
            get
            {
                // Unlike Validation, these checks compare against Invalid, so Unknown counts as
                // passing; for example, Unknown for both parent checks yields Valid.
                if (PdfSignature.SelfValidationByParent == SignatureValidation.Invalid)
                {
                    return SignatureState.SignatureModified;
                }

                if (PdfSignature.ValidationByParent == SignatureValidation.Invalid)
                {
                    return SignatureState.ContentModified;
                }

                return SignatureState.Valid;
            }
        }

        /// <summary>
        /// 原始的数字证书字节流
        /// </summary>
        public byte[] CertificateRawBytes => PdfSignature.CertificateBytes;

        /// <summary>
        /// Base64编码的数字证书字节流
        /// </summary>
        /// <returns></returns>
        public byte[] ConstructCertificateBase64Bytes()
        {
            return CertificateUtility.ToBase64Bytes(PdfSignature.Certificate);
        }

        /// <summary>
        /// Base64编码的数字证书的字符串表示
        /// </summary>
        /// <returns></returns>
        public string ConstructCertificateBase64String()
        {
            return CertificateUtility.ToBase64String(PdfSignature.Certificate);
        }

        /// <summary>
        /// 签名时间
        /// </summary>
        public DateTime SignDateTime => PdfSignature.SignTime;

        /// <summary>
        /// 签名人信息
        /// </summary>
        public IUserInformation UserInformation => new UserInformation
        {
            Owner = OwnerInformation.FromUserInfoS(PdfSignature.UserInformation),
            Certificate = PdfSignature.Certificate
        };

        /// <summary>
        /// 印章信息
        /// </summary>
        public IStamp Stamp => PdfSignature.Stamp?.ToComObject();

        /// <summary>
        /// 证书信息
        /// </summary>
        public X509Certificate2 Certificate => PdfSignature.Certificate;

        /// <inheritdoc />
        public string GetCertInfo(long infoType, string oid)
        {
            // Each case except default dereferences this certificate, so a null certificate throws
            // for codes 0 to 3 and 5 to 6.
            var certificate = Certificate;

            switch (infoType)
            {
                case SubjectDnInfo:
                    return certificate.Subject;
                case IssuerDnInfo:
                    return certificate.Issuer;
                case SerialNumberInfo:
                    return certificate.GetSerialNumberString();
                case VersionNumberInfo:
                    // Formatted with the invariant culture; for example, an X.509 v3 certificate
                    // gives "3".
                    return certificate.Version.ToString(CultureInfo.InvariantCulture);
                case NotBeforeInfo:
                     // NotBefore and NotAfter are local times; the yyyy-MM-dd pattern keeps only
                     // the date part.
                     return certificate.NotBefore.ToString("yyyy-MM-dd");
                case NotAfterInfo:
                    return certificate.NotAfter.ToString("yyyy-MM-dd");
                case ExtendFieldInfo:
                    // Code 7 looks up the extension named by oid. A missing extension or a failed
                    // lookup gives an empty string; otherwise ArrayUtility.ToString renders the
                    // raw bytes.
                    var raw = GetCertExtension(oid);
                    return raw == null ? string.Empty : ArrayUtility.ToString(raw);
                default:
                    return string.Empty;
            }
        }

        /// <inheritdoc />
        public byte[] GetCertExtension(string oid)
        {
            var certificate = Certificate;
            try
            {
                // The Extensions indexer returns null for an oid that is not present, and the
                // null-conditional passes that null on.
                var extension = certificate.Extensions[oid];

                return extension?.RawData;
            }
            catch (Exception)
            {
                // Any failure, including a null certificate, is reported as null instead of being
                // thrown.
                return null;
            }
        }

        /// <summary>
        /// 主机信息
        /// </summary>
        public IHostInformation HostInformation => PdfSignature.HostInformation?.ToComObject();

        /// <summary>
        /// 父章次序
        /// </summary>
        public int ParentSignatureNumber => PdfSignature.ParentSignatureNumber;

        /// <summary>
        /// 保存签章
        /// </summary>
        /// <returns></returns>
        public byte[] Save()
        {
            return PdfSignature.ToBytes();
        }

        public void VerifyStream(Stream s)
        {
            PdfSignatureStack.VerifySignatureStream(PdfSignature, s);
        }

        /// <summary>
        /// 此签章可否删除
        /// </summary>
        public bool CanDelete => PdfSignature.CanDelete();

        /// <summary>
        /// 日期类型
        /// </summary>
        public DateTimeType DateTimeType => PdfSignature.DateTimeType;

        /// <summary>
        /// 签章原始时间戳
        /// </summary>
        public byte[] RawTimestamp => PdfSignature.Timestamp;

        /// <summary>
        /// 签章时间戳
        /// </summary>
        public ITsa Tsa
        {
            get
            {
                // Without raw time-stamp bytes there is no Tsa, so null is returned before any
                // object is created.
                if (RawTimestamp == null)
                {
                    return null;
                }

                // The GxTsa is created and loaded only once and then reused; Load does not clear
                // this cache.
                if (_tsa == null)
                {
                    _tsa = new GxTsa();
                    _tsa.Load(RawTimestamp);
                }

                return _tsa;
            }
        }

        /// <summary>
        /// 签章类型
        /// </summary>
        public SignatureType Type => PdfSignature.Type;

        /// <summary>
        /// 上一段签章
        /// </summary>
        public ISignature Parent => PdfSignature.Parent.ToComObject();

        /// <summary>
        /// 此签章是否在编辑模式下被抛出
        /// </summary>
        public bool IsDrawed => PdfSignature.IsDrawed;

        /// <summary>
        /// 加载签章Bytes
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public Error Load(byte[] bytes)
        {
            try
            {
                // The wrapped object is replaced only if FromBytes returns; on an exception the
                // previous one is kept.
                PdfSignature = PdfSignature.FromBytes(bytes);
            }
            catch(Exception)
            {
                // The exception is dropped, and the caller gets only Error.Unknown with no detail.
                return Error.Unknown;
            }

            return Error.Ok;
        }

        /// <summary>
        /// 内部PdfSignature对象
        /// </summary>
        [ComVisible(false)]
        public PdfSignature PdfSignature { get; set; }
    }
}
