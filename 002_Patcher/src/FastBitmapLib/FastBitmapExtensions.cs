using System.Drawing;
namespace FastBitmapLib
{
    public static class FastBitmapExtensions
    {
        /// <summary>
        /// Locks a Bitmap and returns the FastBitmap instance created.
        /// </summary>
        public static FastBitmap FastLock(this Bitmap bitmap)
        {
            // The returned instance is already locked, so the caller releases the lock when done.
            FastBitmap result = new FastBitmap(bitmap);
            result.Lock();
            return result;
        }

        /// <summary>
        /// Locks a Bitmap and returns the FastBitmap instance created.
        /// </summary>
        /// <param name="lockFormat">The fastbitmap's lockformat</param>
        public static FastBitmap FastLock(this Bitmap bitmap, FastBitmapLockFormat lockFormat)
        {
            FastBitmap result = new FastBitmap(bitmap);
            result.Lock(lockFormat);
            return result;
        }
        /// <summary>
        /// Clones the full rectangle and keeps the source pixel format, so the result matches in
        /// size and format.
        /// </summary>
        public static Bitmap DeepClone(this Bitmap bitmap)
        {
            return bitmap.Clone(new Rectangle(0, 0, bitmap.Width, bitmap.Height), bitmap.PixelFormat);
        }
    }
}
