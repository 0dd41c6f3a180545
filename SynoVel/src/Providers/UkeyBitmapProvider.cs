/*
 * Loads the stamp image from a Ukey device on each Load call and reports the outcome through
 * SetLastError.
 */
using Gallera.Licence;

namespace SynoVel.Providers
{
    internal class UkeyBitmapProvider : EnableError, IBitmapProvider
    {
        #region IBitmapProvider 成员

        /// <summary>
        /// A Ukey.ReadError becomes Error.ReadUkeyError with its message and other exceptions
        /// propagate; on failure StampImage keeps its previous value.
        /// </summary>
        public Error Load(IUserInformation userInformation)
        {
            try
            {
                using (var ukey = new Ukey(true))
                {
                    StampImage = new StampImage(ukey.ReadImageBytes());
                }
                return SetLastError(Error.Ok);
            }
            catch (Ukey.ReadError ex)
            {
                return SetLastError(Error.ReadUkeyError, ex.Message);
            }
        }

        public StampImage StampImage { get; private set; }

        #endregion
    }
}
