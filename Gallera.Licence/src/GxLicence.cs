using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Gx.Utility;

namespace Gallera.Licence
{
    /// <summary>
    /// 产品许可证。
    /// </summary>
    public class GxLicence
    {
        /// <summary>
        /// 提供者公钥 (RSA XML) 在入口程序集中的资源名。
        /// </summary>
        public const string ProviderPublicKeyResource = "Gallera.Licence.ProviderPublicKey.xml";

        private readonly string[] _products;

        /// <summary>
        /// 由已核对过产品授权的UKEY或证书许可证建立，授予 pdf 产品。
        /// </summary>
        public GxLicence(string serialId, OwnerInformation owner)
        {
            SerialId = serialId;
            Owner = owner;
            IsValid = !string.IsNullOrEmpty(serialId);
            _products = new[] { GxProducts.PdfProductId };
        }

        /// <summary>
        /// 由带提供者签名的注册信息建立；签名以提供者公钥验证。
        /// </summary>
        public GxLicence(string serialId, byte[] registerInformation, byte[] signature,
            RegisterInformationFormat format, ValidateOptions options)
        {
            global::RegisterInformationV2.RegisterInformationV2 info;
            try
            {
                var bytes = format == RegisterInformationFormat.Hex
                    ? ArrayUtility.ByteArrayFromHexString(Encoding.ASCII.GetString(registerInformation))
                    : registerInformation;
                info = global::RegisterInformationV2.RegisterInformationV2.FromXml(Encoding.UTF8.GetString(bytes));
            }
            catch (Exception ex)
            {
                throw new RegisterInformationParseException("注册信息无法解析：" + ex.Message, ex);
            }
            SerialId = serialId ?? ArrayUtility.ToHex(info.SerialID);
            Owner = OwnerInformation.FromUserInfoS(info);
            _products = info.RegisteredProducts.ToArray();
            var key = (options & ValidateOptions.EntryProviderPublicKey) != 0 ? EntryProviderPublicKey() : null;
            IsValid = key != null && signature != null &&
                      key.VerifyData(registerInformation, signature, HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1);
            if (!IsValid && (options & ValidateOptions.ThrowInvalid) != 0)
                throw new RegisterInformationParseException("注册信息签名无效");
        }

        public string SerialId { get; private set; }

        public OwnerInformation Owner { get; private set; }

        public bool IsValid { get; private set; }

        public bool SupportProduct(string productId)
        {
            return IsValid && Array.IndexOf(_products, productId) >= 0;
        }

        /// <summary>
        /// 入口程序集中的提供者公钥，没有时为 null。
        /// </summary>
        public static RSA EntryProviderPublicKey()
        {
            var stream = Assembly.GetEntryAssembly()?.GetManifestResourceStream(ProviderPublicKeyResource);
            if (stream == null) return null;
            using (var reader = new StreamReader(stream))
            {
                var rsa = RSA.Create();
                rsa.FromXmlString(reader.ReadToEnd());
                return rsa;
            }
        }
    }
}
