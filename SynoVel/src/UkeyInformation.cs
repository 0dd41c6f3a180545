/*
 * Reads a USB key's certificate, user record and stamp bitmap into memory and exposes them with a
 * last-error pair. Every Load method runs its work through Do, which turns known exceptions into
 * Error codes and stores the code, so callers check the returned Error instead of catching. The
 * loaders read progressively more, and only LoadAll sets Loaded. The getters return whatever
 * fields earlier loads left behind, so call a loader before using them.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using SynoVel.Helper;
using Ukey = Gallera.Licence.Ukey;
// ReSharper disable ClassNeverInstantiated.Local

namespace SynoVel
{
    [ComVisible(false)]
    public class UkeyInformation : IUkeyInformation
    {
        #region private delegates

        private delegate Error LoadDelegate();

        #endregion

        #region private fold

        private Bitmap _bitmap;
        private X509Certificate2 _certificate;

        private UKeyInfo.UserInfo _userinfo;

        private Error _lastError;
        private string _lastErrorDetail;

        private bool _loaded;

        /// <summary>
        /// The specific catches come before the general one so that cancellation, bitmap-fetch
        /// failures and key-read failures each get their own code. Fields assigned before a throw
        /// keep their new values.
        /// </summary>
        private Error Do(LoadDelegate action)
        {
            try
            {
                return _lastError = action();
            }
            catch (CaBitmapFetcher.CancelError)
            {
                _lastErrorDetail = "用户取消操作";
                return _lastError = Error.OperationCanceled;
            }
            catch (CaBitmapFetcher.ReadError ex)
            {
                _lastErrorDetail = ex.Message;
                return _lastError = Error.GetBitmapError;
            }
            catch (Ukey.ReadError ex)
            {
                _lastErrorDetail = ex.Message;
                return _lastError = Error.ReadUkeyError;
            }
            catch (Exception ex)
            {
                _lastErrorDetail = ex.Message;
                return _lastError = Error.Unknown;
            }
        }

        #endregion

        #region APIs

        [ComVisible(false)]
        public Error LoadCertificate()
        {
            return Do(() =>
            {
                using (var ukey = new Ukey(true))
                {
                    _certificate = ukey.ReadCertificate();
                }
                _lastErrorDetail = string.Empty;
                return Error.Ok;
            });
        }

        [ComVisible(false)]
        public Error LoadCertificateAndUserInformation()
        {
            return Do(() =>
            {
                using (var ukey = new Ukey(true))
                {
                    // Unlike LoadCertificate, this validates the key first, and both reads happen
                    // in one session that ends when the using block disposes the key.
                    ukey.Validate();
                    _certificate = ukey.ReadCertificate();
                    _userinfo = ukey.ReadUserInfo();
                }
                _lastErrorDetail = string.Empty;
                return Error.Ok;
            });
        }

        /// <summary>
        /// Chooses where LoadAll gets the stamp: Ca fetches it through CaBitmapFetcher using the
        /// certificate, and any other value reads it from the key itself.
        /// </summary>
        private BmpSourceType _bmpSourceType = BmpSourceType.Ca;

        [ComVisible(false)]
        public Error LoadAll()
        {
            return Do(() =>
            {
                switch (_bmpSourceType)
                {
                    case BmpSourceType.Ca:
                        using (var ukey = new Ukey(true))
                        {
                            ukey.Validate();
                            _certificate = ukey.ReadCertificate();
                            _userinfo = ukey.ReadUserInfo();
                        }

                        // Runs after the key is disposed and uses only the certificate just read.
                        // A cancel or fetch failure here maps to OperationCanceled or
                        // GetBitmapError, but the certificate and user info stay loaded.
                        _bitmap = new CaBitmapFetcher(_certificate).GetImage().ToBitmap();
                        break;
                    default:
                        using (var ukey = new Ukey(true))
                        {
                            ukey.Validate();
                            _certificate = ukey.ReadCertificate();
                            _userinfo = ukey.ReadUserInfo();
                            _bitmap = ukey.ReadBitmap();
                        }

                        break;
                }

                // Set only after every read has succeeded, so a failed LoadAll leaves Loaded false
                // unless an earlier call had already set it.
                _loaded = true;
                _lastErrorDetail = string.Empty;
                return Error.Ok;
            });
        }

        public bool Loaded => _loaded;
        public byte[] CertificateBytes => _certificate.RawData;

        public byte[] BitmapBytes
        {
            get
            {
                using (var ms = new MemoryStream())
                {
                    // Re-encodes the bitmap as PNG on each read, producing a new array every time.
                    // A bitmap must already have been loaded by LoadAll.
                    _bitmap.Save(ms, ImageFormat.Png);

                    return ms.ToArray();
                }
            }
        }

        public X509Certificate2 Certificate => _certificate;

        public Bitmap Bitmap => _bitmap;

        /// <summary>
        /// Builds a new wrapper on every access from the current user record and certificate.
        /// </summary>
        public IUserInformation UserInformation
        {
            get
            {
                return new UserInformation
                {
                    Owner = Gallera.Licence.OwnerInformation.FromUserInfoS(_userinfo),
                    Certificate = _certificate
                };
            }
        }

        public Error LastError => _lastError;

        public string LastErrorDetail => _lastErrorDetail;

        [ComVisible(false)]
        public UKeyInfo.UserInfo UserInfo => _userinfo;

        #endregion
    }
}
