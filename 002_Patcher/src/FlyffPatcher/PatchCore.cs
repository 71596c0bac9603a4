using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace FlyffPatcher
{
    // manifest.txt: the patch number and every file of the client.
    [DataContract]
    internal sealed class Manifest
    {
        [DataMember(Name = "patch")] public int Patch { get; set; }
        [DataMember(Name = "entries")] public List<Entry> Entries { get; set; }
    }

    [DataContract]
    internal sealed class Entry
    {
        // Relative path with '/'.
        [DataMember(Name = "path")] public string Path { get; set; }
        [DataMember(Name = "size")] public long Size { get; set; }
        [DataMember(Name = "sha256")] public string Sha256 { get; set; }
        // Only its existence is checked, so local edits survive a repair.
        [DataMember(Name = "keep")] public bool Keep { get; set; }
    }

    internal static class PatchCore
    {
        public static Manifest Parse(byte[] json)
        {
            using (var stream = new MemoryStream(json))
            {
                var manifest = (Manifest)new DataContractJsonSerializer(typeof(Manifest)).ReadObject(stream);
                if (manifest == null || manifest.Entries == null) { throw new InvalidDataException("the patch list is empty"); }
                return manifest;
            }
        }

        // The RSA signature (SHA-256) of the manifest bytes; false when it does not hold, never an exception.
        public static bool Verify(byte[] data, byte[] signature, string xmlKey)
        {
            try
            {
                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.FromXmlString(xmlKey);
                    return rsa.VerifyData(data, CryptoConfig.MapNameToOID("SHA256"), signature);
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        // The entries to fix, as the check finds them.
        public static Task<List<Entry>> FindWork(Func<bool, Task<List<Entry>>> verify, bool full)
        {
            return verify(full);
        }

        public static string Sha256File(string path)
        {
            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(path))
            {
                return Hex(sha.ComputeHash(stream));
            }
        }

        // Lower-case hex, the form of the manifest's hashes.
        public static string Hex(byte[] bytes)
        {
            return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
        }

        // "Game files" for a file at the top of the client, else its folder.
        public static string FolderOf(string path)
        {
            int slash = path.LastIndexOf('/');
            return slash < 0 ? "Game files" : path.Substring(0, slash);
        }
    }
}
