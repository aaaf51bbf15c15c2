/*
 * Turns a System.Drawing Icon into a WPF ImageSource by exporting it as a GDI bitmap handle,
 * copying that handle into a BitmapSource, then freeing the handle through gdi32.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Distributor.Resources
{
    public static class IconExtensions
    {
        #region DllImport
        /// <summary>
        /// SetLastError keeps the failure code so the Win32Exception below can report it.
        /// </summary>
        [DllImport("gdi32.dll", SetLastError = true)]
        private static extern bool DeleteObject(System.IntPtr hObject);
        #endregion DllImport

        public static ImageSource ToImageSource(this Icon value)
        {
            using (Bitmap bitmap = value.ToBitmap())
            {
                // GetHbitmap makes a GDI handle the garbage collector never frees, so it is deleted
                // below once copied, or when the copy throws.
                IntPtr icon = bitmap.GetHbitmap();
                ImageSource imgSource;
                try
                {
                    // Int32Rect.Empty copies the whole bitmap rather than a sub-rectangle.
                    imgSource = Imaging.CreateBitmapSourceFromHBitmap(icon, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                }
                finally
                {
                    // A failed delete throws a Win32Exception built from the last Win32 error,
                    // replacing any exception the copy raised.
                    if (!DeleteObject(icon))
                        throw new Win32Exception();
                }

                return imgSource;
            }
        }
    }
}
