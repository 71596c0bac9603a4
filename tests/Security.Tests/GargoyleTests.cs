/*
 * Exercises the Gargoyle patcher's list parsing, file-hash cache, cleanup and download steps
 * directly, without any window. The static key is built first and its modulus is written into
 * PatchList's pinned modulus, so lists signed by Signed pass verification in every test of the
 * class. Files land under Programs.AppFolder, and Dispose deletes its mods and UserData folders
 * after each test, so each test starts from an empty state whatever order xUnit picks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Patcher_Gargoyle;
using Xunit;

namespace Security.Tests
{
    // The Gargoyle patcher's logic outside WPF. It works on its own folder, the test folder here:
    // what it writes there is removed after each test.
    public class GargoyleTests : IDisposable
    {
        private static readonly string Folder = Programs.AppFolder;
        private static readonly RSACryptoServiceProvider Key = TestKey();

        // The test's own key takes the place of the pinned one (same size).
        private static RSACryptoServiceProvider TestKey()
        {
            var key = new RSACryptoServiceProvider(3072);
            // Reads the private static array by reflection and overwrites its bytes in place;
            // readonly only fixes the reference, so the parser sees the new contents. Array.Copy
            // copies pinned.Length bytes, so a pinned array longer than the 384-byte modulus of a
            // 3072-bit key would throw.
            var pinned = (byte[])typeof(PatchList).GetField("PublicModulus", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            byte[] modulus = key.ExportParameters(false).Modulus;
            Array.Copy(modulus, pinned, pinned.Length);
            return key;
        }

        public void Dispose()
        {
            foreach (string dir in new[] { "UserData", "mods" })
                if (Directory.Exists(Path.Combine(Folder, dir)))
                    Directory.Delete(Path.Combine(Folder, dir), true);
        }

        private static byte[] Signed(string body, bool tamper = false)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            // The signature covers the untouched bytes; with tamper set the body is then changed
            // from 1200 to 1201, so the sent text differs from the signed text by one digit.
            string signature = Convert.ToBase64String(Key.SignData(bytes, CryptoConfig.MapNameToOID("SHA256")));
            if (tamper)
                bytes = Encoding.UTF8.GetBytes(body.Replace("1200", "1201"));
            var all = new List<byte>(Encoding.ASCII.GetBytes("gargoyle-sig " + signature + "\n"));
            all.AddRange(bytes);
            return all.ToArray();
        }

        private static readonly string Hash = new string('a', 64);

        [Fact]
        public void TheListIsReadOnlyWhenSignedWellFormedAndSafe()
        {
            // Entry lines read as hash, size, flag and path; the test expects flag k to set
            // KeepLocal and o to leave it off, and a path with a space to survive intact.
            string body = "gargoyle-patchlist 1\n" + Hash + " 1200 k data/My Map.pak\n" + Hash + " 5 o mods/a.pak\npatcher " + Hash + " 99\ndelete old/gone.pak\nrelease r7\n";
            List<PatchEntry> list = PatchList.Parse(Signed(body));
            Assert.Equal(new[] { "data/My Map.pak", "mods/a.pak" }, list.ConvertAll(e => e.Path));
            Assert.True(list[0].KeepLocal);
            Assert.False(list[1].KeepLocal);
            Assert.Equal(99, PatchList.Patcher.Size);
            Assert.Equal(new[] { "old/gone.pak" }, PatchList.Deletes);

            Assert.Null(PatchList.Parse(Signed(body, tamper: true)));
            Assert.Null(PatchList.Parse(Encoding.ASCII.GetBytes("gargoyle-sig !!\n" + body)));
            Assert.Null(PatchList.Parse(Signed("gargoyle-patchlist 2\n")));
            // Each bad line is properly signed, so only its content causes the refusal: a
            // non-numeric size, a parent-directory path, a drive-rooted path, a non-hex patcher
            // hash and an absolute delete path.
            foreach (string bad in new[] { Hash + " x k a.pak", Hash + " 5 k ../up.pak", Hash + " 5 k C:/x.pak", "patcher abc 5", "delete /etc/x" })
                Assert.Null(PatchList.Parse(Signed("gargoyle-patchlist 1\n" + bad + "\n")));
            // Deletes still holds the value from the last good parse, so a refused list leaves
            // this static state untouched.
            Assert.Equal(new[] { "old/gone.pak" }, PatchList.Deletes);
        }

        [Fact]
        public void TheCacheHoldsAHashOnlyWhileTheFileIsUnchanged()
        {
            Directory.CreateDirectory(Path.Combine(Folder, "mods"));
            string file = Path.Combine(Folder, "mods/a.pak");
            File.WriteAllText(file, "one");
            var entry = new PatchEntry { Path = "mods/a.pak", Hash = Hash, Size = 3 };
            FileCache.Set(entry, file);
            FileCache.Save();
            FileCache.Load();
            Assert.Equal(Hash, FileCache.Get(entry, new FileInfo(file)));
            // The new content is four bytes instead of three, so the change shows in the file's
            // length and does not depend on timestamp resolution.
            File.WriteAllText(file, "two!");
            Assert.Null(FileCache.Get(entry, new FileInfo(file)));
            FileCache.Remove(entry.Path);
            FileCache.Save();
            FileCache.Load();
            Assert.Null(FileCache.Get(entry, new FileInfo(file)));
        }

        [Fact]
        public void CleanupDeletesOnlyOldFilesItMayTouch()
        {
            Directory.CreateDirectory(Path.Combine(Folder, "mods"));
            Directory.CreateDirectory(Path.Combine(Folder, "UserData"));
            foreach (string name in new[] { "mods/old.pak", "mods/listed.pak", "mods/was-installed.pak", "UserData/save.dat" })
                File.WriteAllText(Path.Combine(Folder, name), "x");
            File.WriteAllLines(Path.Combine(Folder, "UserData/patcher.installed"), new[] { "mods/was-installed.pak" });
            var list = new List<PatchEntry>
            {
                new PatchEntry { Path = "mods/listed.pak", Hash = Hash },
                new PatchEntry { Path = "mods/kept.pak", Hash = Hash, KeepLocal = true },
            };
            // Delete requests: old.pak is unlisted, listed.pak is still listed, save.dat sits
            // under UserData and ../outside.pak points above the folder; only old.pak is expected
            // to go.
            Cleanup.Run(list, new List<string> { "mods/old.pak", "mods/listed.pak", "UserData/save.dat", "../outside.pak" });
            Assert.False(File.Exists(Path.Combine(Folder, "mods/old.pak")));
            Assert.False(File.Exists(Path.Combine(Folder, "mods/was-installed.pak")));
            Assert.True(File.Exists(Path.Combine(Folder, "mods/listed.pak")));
            Assert.True(File.Exists(Path.Combine(Folder, "UserData/save.dat")));
            // The record is rewritten from the new list; kept.pak, marked KeepLocal and absent on
            // disk, is not written to it.
            Assert.Equal(new[] { "mods/listed.pak" }, File.ReadAllLines(Path.Combine(Folder, "UserData/patcher.installed")));
        }

        [Fact]
        public void AFileIsDownloadedByItsHashAndChecked()
        {
            using (var web = new TestWeb(8098))
            {
                byte[] content = Encoding.UTF8.GetBytes("mod content");
                // The same bytes are served under their real hash and under Hash, so the bad entry
                // below downloads successfully and fails only on the hash check.
                string hash = Functions.Hex(SHA256.Create().ComputeHash(content));
                web.Routes["/files/" + hash] = content;
                web.Routes["/files/" + Hash] = content;
                // Download is private and static, so it is looked up by name and exact parameter
                // types (entry, base URL) and called by reflection.
                MethodInfo download = typeof(DownloadFiles).GetMethod("Download", BindingFlags.NonPublic | BindingFlags.Static, null, new[] { typeof(PatchEntry), typeof(string) }, null);

                var good = new PatchEntry { Path = "mods/a.pak", Hash = hash, Size = content.Length };
                Assert.Null(download.Invoke(null, new object[] { good, web.Url + "/files/" }));
                Assert.Equal("mod content", File.ReadAllText(Path.Combine(Folder, "mods/a.pak")));

                var bad = new PatchEntry { Path = "mods/b.pak", Hash = Hash, Size = content.Length };
                // On a hash mismatch the call returns a message ending with the entry's path, and
                // neither the file nor its .part download file is left behind.
                Assert.EndsWith("mods/b.pak", (string)download.Invoke(null, new object[] { bad, web.Url + "/files/" }));
                Assert.False(File.Exists(Path.Combine(Folder, "mods/b.pak")) || File.Exists(Path.Combine(Folder, "mods/b.pak.part")));
            }
        }
    }
}
