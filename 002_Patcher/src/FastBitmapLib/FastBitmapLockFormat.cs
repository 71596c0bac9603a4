/*
 * Maps each lock format to the GDI+ PixelFormat with the same value, so casting between the two
 * keeps the format.
 */
using System.Drawing.Imaging;
using System.Windows.Forms;



namespace FastBitmapLib
{
    public enum FastBitmapLockFormat
    {
        Format32bppArgb = (int)PixelFormat.Format32bppArgb,
        Format32bppRgb = (int)PixelFormat.Format32bppRgb,
        Format32bppPArgb = (int)PixelFormat.Format32bppPArgb
    }
}
