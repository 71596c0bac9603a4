/*
 * Declares P/Invoke signatures for user32's SendMessage and ReleaseCapture, and for gdi32's
 * AddFontMemResourceEx.
 */
using System;
using System.Runtime.InteropServices;

namespace Patcher
{
    class NativeMethods
    {
        [DllImport("user32.dll")]
        public static extern int SendMessage(IntPtr hWnd, int Msg, int wParam, int lParam);

        [DllImport("user32.dll")]
        public static extern bool ReleaseCapture();

        /// <summary>
        /// Adds a font from a memory buffer of cbFont bytes and writes the number of fonts it
        /// installed into pcFonts.
        /// </summary>
        [DllImport("gdi32.dll")]
        public static extern IntPtr AddFontMemResourceEx(
            IntPtr pbFont, uint cbFont, IntPtr pdv,
            [In] ref uint pcFonts);
    }
}
