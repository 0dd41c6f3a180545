/*
 * Creates providers and reports failures as error codes rather than exceptions. Bitmap and
 * certificate providers come from a wrapped factory; a failure there is caught, recorded in the
 * inherited last-error pair, and returned as null. Date-time providers are shared static instances
 * chosen by name.
 */
using System;
using System.Runtime.InteropServices;

namespace SynoVel.Providers
{
    [ComVisible(false)]
    public class ProvidersFactory : EnableError, IProvidersFactory
    {
        readonly SignatureProviderFactory _signatureProviderFactory = new SignatureProviderFactory();

        public IBitmapProvider CreateBitmapProvider(string name)
        {
            try
            {
                return _signatureProviderFactory.CreateBitmapProvider(name);
            }
            catch (Exception ex)
            {
                // Only the message is kept, not the stack. A successful call does not clear an
                // earlier error, so read LastError only after a null result.
                SetLastError(Error.Unknown, ex.Message);
                return null;
            }
        }

        public ICertificateProvider CreateCertificateProvider(string name)
        {
            try
            {
                return _signatureProviderFactory.CreateCeritificateProvider(name);
            }
            catch (Exception ex)
            {
                SetLastError(Error.Unknown, ex.Message);
                return null;
            }
        }

        public ISignatureProvider CreateSignatureProvider(IBitmapProvider bitmapProvider, ICertificateProvider certificateProvider)
        {
            return new SignatureProvider(certificateProvider, bitmapProvider);
        }

        static readonly LocalDateTimeProvider LocalDateTimeProvider = new LocalDateTimeProvider();
        static readonly Tsa.GxTsaDateTimeProvider GxTsaDateTimeProvider = new Tsa.GxTsaDateTimeProvider();

        /// <summary>
        /// Matching is exact and case-sensitive: "Local" and "GxTsa" return the same shared object
        /// on every call, and anything else, including null, records UnknownDateTimeProviderName
        /// and returns null.
        /// </summary>
        public IDateTimeProvider CreateDateTimeProvider(string name)
        {
            switch (name)
            {
                case "Local":
                    return LocalDateTimeProvider;

                case "GxTsa":
                    return GxTsaDateTimeProvider;

                default:
                    SetLastError(Error.UnknownDateTimeProviderName,
                        $"未知时间提供器名称[{name}]");
                    return null;
            }
        }
    }
}
