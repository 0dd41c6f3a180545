/*
 * Loads the stamp image for a user's certificate through CaBitmapFetcher and reports the outcome
 * through SetLastError: Ok on success, and GetBitmapError when no image comes back or a ReadError
 * is thrown.
 */
using System.Runtime.InteropServices;

namespace SynoVel.Providers
{
    [ComVisible(false)]
    public class HncaBitmapProvider : EnableError, IBitmapProvider
    {
        /// <summary>
        /// Replaced by each Load that reaches GetImage, and null when the key returned no image.
        /// </summary>
        public StampImage StampImage { get; private set; }

        public Error Load(IUserInformation userInformation)
        {
            try
            {
                var fetcher = new CaBitmapFetcher(userInformation.Certificate);
                StampImage = fetcher.GetImage();
                if (StampImage == null)
                    return SetLastError(Error.GetBitmapError, "请确认ukey已正确导章");
                return SetLastError(Error.Ok);
            }
            catch (CaBitmapFetcher.ReadError ex)
            {
                // Only ReadError is mapped to an error code; any other exception, CancelError
                // included, reaches the caller.
                return SetLastError(Error.GetBitmapError, ex.Message);
            }
        }
    }
}
