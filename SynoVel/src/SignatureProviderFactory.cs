/*
 * Builds signature, certificate and bitmap providers from string names for COM callers. The static
 * constructor fills two name-to-delegate registries once per process, and each Create call invokes
 * a delegate, so every call returns a new provider. A combined type joins a bitmap source and a
 * certificate source with '+', and CreateProvider splits it and pairs the two in a
 * SignatureProvider. SetProductKey sets the global product key that RegisterInformationParser
 * checks.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Formatters.Binary;
using System.Windows.Forms;
using KeyRegStaticLibrary;
using SynoVel.Helper;
using SynoVel.Providers;

namespace SynoVel
{
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    [Guid("0375D6FB-93F9-4CB0-BF6C-8B03C0B85196")]
    [ProgId("SynoVel.SignatureProviderFactory")]
    [ComDefaultInterface(typeof(ISignatureProviderFactory))]
    public class SignatureProviderFactory : ISignatureProviderFactory
    {
        private static readonly Dictionary<string, CertificateProviderFactory> _certificateProviderFactories;
        private static readonly Dictionary<string, BitmapProviderFactory> _bitmapProviderFactories;

        internal static Dictionary<string, CertificateProviderFactory> CertificateProviderFactories
        {
            get { return _certificateProviderFactories; }
        }

        internal static Dictionary<string, BitmapProviderFactory> BitmapProviderFactories
        {
            get { return _bitmapProviderFactories; }
        }

        public ISignatureProvider CreateProvider(string type)
        {
            switch (type)
            {
                // This combined name is special-cased: it yields a SoftCertificateProvider
                // directly instead of a SignatureProvider pairing the registered bitmap and
                // certificate providers.
                case "valrelor+soft":
                    return new SoftCertificateProvider();

                default:
                    // Exactly one '+' is required: "hand+ukey" gives bitmap "hand" and certificate
                    // "ukey", while "hand" or "a+b+c" throws.
                    var types = type.Split('+');
                    if (types.Length != 2)
                    {
                        throw new Exception(string.Format("无法创建指定类型签章源：{0}", type));
                    }
                    var bitmapSourceType = types[0];
                    var certificateSourceType = types[1];
                    return CreateProvider(bitmapSourceType, certificateSourceType);
            }
        }

        public ISignatureProvider CreateProvider(string bitmapSourceType, string certificateSourceType)
        {
            // An unknown name here surfaces as the dictionary's KeyNotFoundException instead of a
            // descriptive message; the certificate factory runs before the bitmap factory.
            return new SignatureProvider(_certificateProviderFactories[certificateSourceType](), _bitmapProviderFactories[bitmapSourceType]());
        }

        public ICertificateProvider CreateCeritificateProvider(string name)
        {
            if (!_certificateProviderFactories.ContainsKey(name))
            {
                throw new Exception("未知证书提供器名称");
            }
            return _certificateProviderFactories[name]();
        }

        public IBitmapProvider CreateBitmapProvider(string name)
        {
            if (!_bitmapProviderFactories.ContainsKey(name))
            {
                throw new Exception("未知图片提供器名称");
            }
            return _bitmapProviderFactories[name]();
        }

        /// <summary>
        /// Process-wide, so it affects every later registration check, not just providers from this
        /// instance.
        /// </summary>
        public void SetProductKey(string productKey)
        {
            GlobalContext.ProductKey = productKey;
        }

        /// <summary>
        /// Runs once before first use; keys are case-sensitive, and a new provider becomes
        /// reachable by name only once it is registered here.
        /// </summary>
        static SignatureProviderFactory()
        {
            _certificateProviderFactories = new Dictionary<string, CertificateProviderFactory>();
            _bitmapProviderFactories = new Dictionary<string, BitmapProviderFactory>();

            BitmapProviderFactories["hand"] = () => new HandBitmapProvider();
            BitmapProviderFactories["hnca"] = () => new HncaBitmapProvider();
            BitmapProviderFactories["local"] = () => new LocalBitmapProvider();
            BitmapProviderFactories["valrelor"] = () => new UkeyBitmapProvider();

            CertificateProviderFactories["ukey"] = () => new UkeyCertificateProvider();
            CertificateProviderFactories["soft"] = () => new SoftCertificateProvider();
        }

        internal delegate IBitmapProvider BitmapProviderFactory();

        internal delegate ICertificateProvider CertificateProviderFactory();
    }
}
