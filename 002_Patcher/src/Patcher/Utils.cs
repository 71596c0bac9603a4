using System;
using System.IO;
using System.Security.Cryptography;

namespace Patcher
{
    static class Utils
    {
        /// <summary>
        /// Whether the file can be created (or opened for writing) here; a file made only for the
        /// check is removed again.
        /// </summary>
        public static bool CanWriteFile(string path)
        {
            bool existed = File.Exists(path);
            try
            {
                using (new FileStream(path, FileMode.OpenOrCreate, FileAccess.Write)) { }
                if (!existed)
                    File.Delete(path);
                return true;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return false;
            }
        }

        /// <summary>
        /// SHA-1 of the file as lower-case hex, the form of the patch list's hashes.
        /// </summary>
        public static string Sha1File(string path)
        {
            using (var sha1 = SHA1.Create())
            using (var stream = File.OpenRead(path))
                return BitConverter.ToString(sha1.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }
    }
}
