/*
 * Combines a certificate provider and a bitmap provider into one signature source. LoadAll loads
 * the certificate first, then the stamp image, and records any failure with the failing provider's
 * detail through SetLastError. The order matters because the image step reads either the soft
 * certificate's own stamp image or UserInformation, which is built from the certificate provider's
 * licence. The other members pass values straight through from the two providers.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using Gallera.Licence;
using SynoVel.Providers;

namespace SynoVel
{
    [ComVisible(false)]
    public class SignatureProvider : EnableError, ISignatureProvider
    {
        private readonly ICertificateProvider _certificateProvider;
        private readonly IBitmapProvider _bitmapProvider;

        /// <summary>
        /// 从提供者获取图片信息和证书信息
        /// </summary>
        /// <returns></returns>
        public Error LoadAll()
        {
            //加载证书信息
            var certAndUserLoadStatus = LoadCertificateAndUserInformation();
            if (certAndUserLoadStatus != Error.Ok)
            {
                // LastError already holds the code and detail set by
                // LoadCertificateAndUserInformation.
                return LastError;
            }
            var imageLoadStatus = Error.Ok;
            // A local bitmap provider paired with a soft certificate that carries a stamp image
            // loads that image. Every other pairing asks the bitmap provider to load from
            // UserInformation.
            if (_bitmapProvider is LocalBitmapProvider && _certificateProvider is SoftCertificateProvider && ((SoftCertificateProvider)_certificateProvider).StampImage != null)
            {
                imageLoadStatus = ((LocalBitmapProvider)_bitmapProvider).Load(((SoftCertificateProvider)_certificateProvider).StampImage);
            }
            else
            {
                imageLoadStatus = _bitmapProvider.Load(UserInformation);
            }
            if (imageLoadStatus != Error.Ok)
            {
                //添加详细信息
                return SetLastError(imageLoadStatus, _bitmapProvider.LastErrorDetail);
            }
            return SetLastError(Error.Ok);
        }

        /// <summary>
        /// 获取证书信息
        /// </summary>
        /// <returns></returns>
        public Error LoadCertificateAndUserInformation()
        {
            var certLoadStatus = _certificateProvider.Load();
            if (certLoadStatus != Error.Ok)
            {
                //添加详细信息
                return SetLastError(certLoadStatus, _certificateProvider.LastErrorDetail);
            }
            return SetLastError(Error.Ok);
        }

        public bool IsLoaded
        {
            get
            {
                // Counts as loaded only when the image, certificate and licence are all present.
                return _bitmapProvider.StampImage != null && _certificateProvider.Certificate != null &&
                       _certificateProvider.Licence != null;
            }
        }

        #region Provider

        /// <summary>
        /// AC库通过这个类获取相关信息
        /// </summary>
        public StampImage StampImage
        {
            get
            {
                return _bitmapProvider.StampImage;
            }
        }

        public byte[] FetchBitmapBytes()
        {
            // Requires StampImage to be non-null, which means a successful image load.
            return StampImage.Bytes;
        }
        #endregion

        /// <summary>
        /// 证书,用于校验
        /// </summary>
        /// <returns></returns>
        public X509Certificate2 Certificate
        {
            get
            {
                return _certificateProvider.Certificate;
            }
        }

        /// <summary>
        /// 用户自定义信息
        /// </summary>
        /// <returns></returns>
        public IUserInformation UserInformation
        {
            get
            {
                // A new object is built on every access, and Licence must already be non-null or
                // reading Owner throws.
                return new UserInformation() { Owner = _certificateProvider.Licence.Owner, Certificate = _certificateProvider.Certificate };
            }
        }

        public GxLicence Licence
        {
            get { return _certificateProvider.Licence; }
        }

        /// <summary>
        /// 触发验证密码
        /// </summary>
        /// <returns></returns>
        public Error TriggerValidation()
        {
            // Passes the certificate provider's code and detail through unchanged.
            return SetLastError(_certificateProvider.TriggerValidation(), _certificateProvider.LastErrorDetail);
        }

        public SignatureProvider(ICertificateProvider certificateProvider, IBitmapProvider bitmapProvider)
        {
            _certificateProvider = certificateProvider;
            _bitmapProvider = bitmapProvider;
        }
    }
}
