/*
 * Supplies a stamp image either from a file the user picks in a dialog or from a StampImage handed
 * in directly, and records each outcome with SetLastError. Both Load overloads write the
 * StampImage property that callers read afterwards.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace SynoVel.Providers
{
    class LocalBitmapProvider : EnableError, IBitmapProvider
    {
        public Error Load(IUserInformation userInformation)
        {
            try
            {
                using (var openFileDialog = new OpenFileDialog
                {
                    Multiselect = false,
                    Title = "请选择签章图片",
                    Filter = "所有文件(*.*)|*.*"
                })
                {
                    if (openFileDialog.ShowDialog() == DialogResult.OK)
                    {
                        // The property is assigned before ToImage runs, so if ToImage throws,
                        // StampImage already holds the new bytes while GetBitmapError is returned.
                        StampImage = new StampImage(File.ReadAllBytes(openFileDialog.FileName));
                        StampImage.ToImage();
                        return SetLastError(Error.Ok);
                    }
                    else
                    {
                        // On cancel StampImage keeps its previous value.
                        return SetLastError(Error.OperationCanceled);
                    }
                }
            }
            catch(Exception ex)
            {
                return SetLastError(Error.GetBitmapError, ex.Message);
            }
        }

        /// <summary>
        /// The given object is stored as is, null included, and Ok is always recorded.
        /// </summary>
        public Error Load(StampImage stampImage)
        {
            StampImage = stampImage;
            return SetLastError(Error.Ok);
        }

        public StampImage StampImage { get; private set; }
    }
}
