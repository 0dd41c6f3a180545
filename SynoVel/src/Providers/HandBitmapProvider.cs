/*
 * Gets the stamp image by letting the user draw it in a modal handwriting form. The drawing is
 * stored as bitmap bytes in StampImage, and the outcome is reported through SetLastError.
 */
using System.Windows.Forms;
using SynoVel.Helper;

namespace SynoVel.Providers
{
    class HandBitmapProvider : EnableError,IBitmapProvider
    {
        public Error Load(IUserInformation userInformation)
        {
            HandwriteForm form;
            try
            {
                form = new HandwriteForm ();
            }
            catch (System.Exception ex)
            {
                // A failure to create the form is reported as HandWriteFailed with the exception
                // attached.
                return SetLastError(Error.HandWriteFailed, ex);
            }
            using (form)
            {
                if (form.ShowDialog(ParentWindow) == DialogResult.OK)
                {
                    // The drawn bitmap is disposed once its bytes have been copied into the
                    // StampImage.
                    using (form.bitmap)
                        StampImage = new StampImage(ImageUtility.ToBitmapBytes(form.bitmap));
                }
                else
                {
                    // Closing the form without OK leaves StampImage unchanged and returns
                    // OperationCanceled.
                    return SetLastError(Error.OperationCanceled);
                }
            }

            return SetLastError(Error.Ok);
        }

        public Form ParentWindow { get; set; }

        public int PenWidth { get; set; }

        public int PenColor { get; set; }
        public HandWriteMode Mode { get; set; }

        public StampImage StampImage { get; private set; }
    }
}
