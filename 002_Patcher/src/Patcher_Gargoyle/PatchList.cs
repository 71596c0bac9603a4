/*
 * Turns the patch server's signed list into PatchEntry objects. Parse splits off the first line
 * and checks its signature over every remaining byte before reading anything else. It then
 * requires the version header and reads each line as a file entry, the patcher entry or a delete
 * path. Any malformed line rejects the whole list with null. Besides the returned files, it leaves
 * two pieces of shared state, Patcher and Deletes, which callers read after a successful Parse.
 */
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using static Patcher_Gargoyle.DeveloperConsole;

namespace Patcher_Gargoyle
{
    /// <summary>
    /// One file the patch server lists: its hash, its size, and whether the local copy wins.
    /// </summary>
    public class PatchEntry
    {
        public string Hash = null!;
        public long Size;
        /// <summary>
        /// True only for the k flag; o or any other value gives false.
        /// </summary>
        public bool KeepLocal;
        /// <summary>
        /// Relative, forward-slashed and already accepted by SafePath, except for the patcher
        /// entry, whose path is fixed to Patcher.exe.
        /// </summary>
        public string Path = null!;
    }

    /// <summary>
    /// The signed patch list: parsing, path safety, and the signature check.
    /// </summary>
    ///
    /// <remarks>
    /// <para>
    /// The first line carries a signature over every byte after it, and
    /// <see cref="Verify"/> checks it against the pinned public key.
    /// </para>
    ///
    /// <para>
    /// Line grammar:
    /// <c>gargoyle-sig &lt;base64 of RSA-PKCS1-SHA256&gt;</c>,
    /// <c>gargoyle-patchlist 1</c>, then per line
    /// <c>&lt;sha256&gt; &lt;size&gt; k|o &lt;relative path&gt;</c>, one optional
    /// <c>patcher &lt;sha256&gt; &lt;size&gt;</c> entry, zero or more
    /// <c>delete &lt;relative path&gt;</c> entries for paths older installs may still hold,
    /// and an optional <c>release &lt;name&gt;</c> line.
    /// Paths are relative with forward slashes.
    /// </para>
    ///
    /// <para>
    /// <see cref="SafePath"/> rejects rooted paths, <c>:</c> or <c>\</c>, and empty or dot segments.
    /// </para>
    /// </remarks>
    internal static class PatchList
    {
        // The pinned public key. A list signed by anything else is rejected.
        private static readonly byte[] PublicModulus = Hex(Config.KeyModulus);

        /// <summary>Paths some earlier install may still hold that this release removed.</summary>
        public static List<string> Deletes = new List<string>();

        /// <summary>This release's own patcher, for the self-update; null when the list names none.</summary>
        public static PatchEntry? Patcher;

        /// <summary>
        /// Reads the list file: one "sha256 size k|o relative/path" line per mod file.
        /// </summary>
        public static List<PatchEntry>? Parse(byte[] data)
        {
            // Only the first newline matters: the signature line is read as ASCII, and everything
            // after it is the signed body, byte for byte.
            int eol = System.Array.IndexOf(data, (byte)'\n');
            if (eol < 0) return null;   // no signature line
            string sig = Encoding.ASCII.GetString(data, 0, eol);
            if (!sig.StartsWith("gargoyle-sig ")) return null;
            byte[] signature;
            // 13 is the length of the gargoyle-sig prefix including its space. Trim removes a
            // trailing carriage return or spaces before decoding.
            try { signature = System.Convert.FromBase64String(sig.Substring(13).Trim()); }
            catch (System.FormatException) { return null; }   // damaged signature line
            // Copied raw, before any text decoding, so the signature covers exactly the bytes the
            // server signed, line endings included.
            byte[] body = new byte[data.Length - eol - 1];
            System.Array.Copy(data, eol + 1, body, 0, body.Length);

            if (!Verify(body, signature))
                return null;

            string[] lines = Encoding.UTF8.GetString(body).Split('\n');
            if (lines[0] != "gargoyle-patchlist 1")
                return null;

            var ret = new List<PatchEntry>();
            var dels = new List<string>();
            // Cleared first so a list without a patcher line doesn't leave an earlier list's entry
            // behind.
            Patcher = null;
            string release = "";

            for (int i = 1; i < lines.Length; i++)
            {
                // Blank lines are skipped. A line whose first field matches none of the cases
                // below is ignored too.
                if (lines[i].Length == 0)
                    continue;
                // At most four fields, and the fourth keeps the rest of the line, so a path may
                // contain spaces. For example, a line of hash, 1200, k and data/My Map.pak gives
                // the path data/My Map.pak.
                string[] f = lines[i].Split(new[] { ' ' }, 4);
                long size;

                if (f[0] == "patcher")
                {
                    // Exactly three fields are required: the keyword, a 64-character hash and a
                    // size. A bad patcher line rejects the whole list.
                    if (f.Length != 3 || f[1].Length != 64 || !long.TryParse(f[2], out size))
                        return null;
                    Patcher = new PatchEntry { Hash = f[1], Size = size, Path = "Patcher.exe" };
                }
                else if (f[0].Length == 64)
                {
                    // A first field of 64 characters is taken as a file hash. The line then needs
                    // all four fields, a numeric size and a path SafePath accepts, or the list is
                    // rejected.
                    if (f.Length != 4 || !long.TryParse(f[1], out size) || !SafePath(f[3]))
                        return null;
                    ret.Add(new PatchEntry
                    {
                        Hash = f[0],
                        Size = size,
                        KeepLocal = f[2] == "k",
                        Path = f[3],
                    });
                }
                else if (f[0] == "delete")
                {
                    // The path is everything after the seven characters of delete and its space,
                    // taken from the whole line so spaces survive. A bare delete gives an empty
                    // path, which SafePath rejects.
                    string p = lines[i].Length > 7 ? lines[i].Substring(7) : "";
                    if (!SafePath(p)) return null;
                    dels.Add(p);
                }
                else if (f[0] == "release" && f.Length > 1)
                    release = f[1];
            }

            // Deletes is only replaced here, after every line has passed, so a rejected list
            // leaves the previous value in place.
            Deletes = dels;
            Write.Log("release " + release + ", " + ret.Count + " files, " + dels.Count + " to delete");
            return ret;
        }

        /// <summary>Whether the body was signed with the pinned key.</summary>
        ///
        /// <remarks>
        /// RSA-PKCS1-SHA256 over every byte of the body, with the public exponent 65537.
        /// </remarks>
        private static bool Verify(byte[] body, byte[] sig)
        {
            try
            {
                using (var rsa = RSA.Create())
                {
                    // Only the modulus and exponent are imported, so this key can verify but not
                    // sign; the bytes 01 00 01 are 65537.
                    rsa.ImportParameters(new RSAParameters
                    {
                        Modulus = PublicModulus,
                        Exponent = new byte[] { 0x01, 0x00, 0x01 },
                    });
                    return rsa.VerifyData(body, sig, HashAlgorithmName.SHA256,
                        RSASignaturePadding.Pkcs1);
                }
            }
            catch (CryptographicException)
            {
                return false;   // key import or verify problem: reject rather than guess
            }
        }

        /// <summary>Whether a list path is safe to resolve inside the game folder.</summary>
        public static bool SafePath(string path)
        {
            // Rejects empty, absolute, backslash and colon paths before looking at the segments.
            if (path.Length == 0 || path.StartsWith("/") || path.Contains("\\") || path.Contains(":"))
                return false;
            foreach (string seg in path.Split('/'))
            {
                // Every segment must be a real name: mods/a.pak passes, while mods//a.pak,
                // ./a.pak, ../a.pak and mods/ all fail.
                if (seg.Length == 0 || seg == "." || seg == "..")
                    return false;
            }
            return true;
        }

        private static byte[] Hex(string s)
        {
            byte[] ret = new byte[s.Length / 2];
            for (int i = 0; i < ret.Length; i++)
                ret[i] = System.Convert.ToByte(s.Substring(i * 2, 2), 16);
            return ret;
        }
    }
}
