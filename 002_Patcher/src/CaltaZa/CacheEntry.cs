namespace CaltaZa
{
    // Health/archive cache kaydı: boyut + md5 + son değişiklik zamanı.
    public class CacheEntry
    {
        /// <summary>
        /// A cached Md5 together with the Size and MTime it was recorded for.
        /// </summary>
        public long   Size;
        public long   MTime;
        public string Md5;
    }
}
