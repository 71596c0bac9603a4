namespace CaltaZa
{
    // Manifest kaydı: göreli yol, boyut ve md5.
    public class ManifestEntry
    {
        /// <summary>
        /// One download-list record; Size and Md5 are the expected values for RelativePath.
        /// </summary>
        public string RelativePath;
        public long   Size;
        public string Md5;
    }
}
