/*
 * Signed licence record: IsValidate rebuilds a byte image of the fields with SignedBytes and
 * checks it against Signature, using the provider public key from GxLicence. Any change to field
 * order or encoding in SignedBytes changes the bytes checked, so existing signatures no longer
 * match.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Gallera.Licence;

namespace KeyRegStaticLibrary
{
    /// <summary>
    /// 证书许可证：证书、用户信息与印章图片，由提供者签名。
    /// </summary>
    [Serializable]
    public class StaticCertInfo
    {
        public byte[] Cert { get; set; }
        public byte[] SerialID { get; set; }
        public string UserID { get; set; }
        public string UserName { get; set; }
        public string Company { get; set; }
        public string Position { get; set; }
        public string Direction { get; set; }
        public string ExtraInfo { get; set; }
        public byte[] PictureData { get; set; }
        public DateTime ExpireDate { get; set; }

        /// <summary>
        /// 提供者对以上内容的签名 (RSA PKCS#1, SHA-1)
        /// </summary>
        public byte[] Signature { get; set; }

        /// <summary>
        /// 未过期，且签名能以入口程序集中的提供者公钥验证。
        /// </summary>
        public bool IsValidate()
        {
            var key = GxLicence.EntryProviderPublicKey();
            // A null key or signature, or a current time after ExpireDate, fails before any
            // verification is attempted.
            return key != null && Signature != null && DateTime.Now <= ExpireDate &&
                   key.VerifyData(SignedBytes(), Signature, HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1);
        }

        private byte[] SignedBytes()
        {
            using (var ms = new MemoryStream())
            using (var writer = new BinaryWriter(ms, Encoding.UTF8))
            {
                // Byte arrays are written raw, strings as length-prefixed UTF-8, nulls as empty,
                // and ExpireDate as its 8-byte ToBinary form: UserID "ab" becomes 02 61 62.
                writer.Write(Cert ?? new byte[0]);
                writer.Write(SerialID ?? new byte[0]);
                foreach (var text in new[] { UserID, UserName, Company, Position, Direction, ExtraInfo })
                    writer.Write(text ?? string.Empty);
                writer.Write(PictureData ?? new byte[0]);
                writer.Write(ExpireDate.ToBinary());
                return ms.ToArray();
            }
        }
    }
}
