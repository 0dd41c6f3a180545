/*
 * Exposes signing over COM through Signer. Sign builds an export signature record, with no stamp,
 * for caller-supplied bytes, using the provider's certificate after the user has entered the key
 * password. It signs both those bytes and the record itself on the hardware key. CancelException
 * adds no members of its own.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Gallera.Licence;
using Gx.Utility;
using UKeyInfo;

namespace SynoVel
{
    class CancelException : Exception
    {
        public CancelException()
        {
        }
    }


    // 签名器接口

    [Guid("BE380B56-1151-4A82-B57B-0FB442F97CAF")]
    [ComDefaultInterface(typeof(ISigner))]
    [ClassInterface(ClassInterfaceType.None)]
    [ProgId("SynoVel.Signer")]
    public class Signer : EnableError, ISigner
    {
        /// <summary>
        /// 签名提供者
        /// </summary>
        public ISignatureProvider SignatureProvider { get; set; }

        /// <summary>
        /// 根据PdfSignature签名，没有章的签名，用在Export签名上
        /// </summary>
        /// <param name="bytes"></param>
        /// <param name="signatureNumber"></param>
        /// <returns></returns>
        public ISignature Sign(byte[] bytes, int signatureNumber)
        {
            // SignatureProvider must be set, and its UserInformation must be a UserInformation
            // instance, or this cast throws.
            UserInfo userInfo = ((UserInformation) SignatureProvider.UserInformation).UserInfo;
            X509Certificate2 cert = CertificateUtility.FindCertificate(SignatureProvider.Certificate);
            if (cert == null)
            {
                // Each early failure sets an error code and message and returns null.
                SetLastError(Error.HncaNotOpen,"互诚通未打开");
                return null;
            }

            if (!Gallera.Licence.Ukey.TriggerPassword(cert))
            {
                SetLastError(Error.NoUkeyPassword,"用户未正确输入UKEY密码");
                return null;
            }
            var hostInformation = new HostInformation();
            hostInformation.LoadFromSystem();
            var signature = new PdfSignature
            {
                Number = signatureNumber,
                Certificate = cert,
                IsLastVerified = true,
                Validation = SignatureValidation.Valid,
                SelfValidation = SignatureValidation.Valid,
                UserInformation = userInfo,
                HostInformation = hostInformation
            };
            // bytes goes to SignHashValue as the digest and is not hashed again here; ComputeHash
            // below produces its SHA1 form.
            signature.SignHashValue(cert, bytes);
            // SignSelf runs after SignHashValue, so the self signature covers SignatureBytes.
            signature.SignSelf(cert);
            SetLastError(Error.Ok);
            return new Signature
            {
                PdfSignature = signature,
            };
        }

        public byte[] ComputeHash(byte[] data)
        {
            // Uses the same SHA1 algorithm as PdfSignature.ComputeHash for the RSA path.
            return SHA1.Create().ComputeHash(data);
        }
    }
}
