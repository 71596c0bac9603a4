/*
 * Static helpers for byte-array equality, running an action on a control's UI thread, creating a
 * directory path level by level, concatenating objects, and reading a PE executable apart from the
 * data appended after it. ReadExeFile works out where the image ends from the PE headers, then
 * reads up to three length-prefixed blocks from what follows.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace Patcher
{
    class Functions
    {

        delegate object SafeCallDelegate(Control ctl, Action action);
        /// <summary>
        /// Compares lengths first, then each byte, returning false at the first difference.
        /// </summary>
        public static bool CompareByteArrays(byte[] A, byte[] B)
        {
            var equals = A.Length == B.Length;
            if (!equals)
            {
                return false;
            }

            for (var i = 0; i < A.Length; i++)
            {
                if (A[i] != B[i])
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Off the UI thread, the call is marshalled to the control's thread by invoking DoAction
        /// itself, where InvokeRequired is false and the action runs through Invoke. Both paths
        /// block until the action finishes; Invoke returns null for an Action, and any exception
        /// also yields null.
        /// </summary>
        public static object DoAction(Control ctl, Action action)
        {

            try
            {
                if (ctl.InvokeRequired)
                {
                    var d = new SafeCallDelegate(DoAction);
                    return ctl.Invoke(d, new object[] { ctl, action });
                }
                else
                {
                    return ctl.Invoke(action);
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Creates each missing level from the root down, so "C:\a\b" tries "C:\", "C:\a\" and
        /// "C:\a\b\" in turn; it returns false at the first level that cannot be created, leaving
        /// the levels already made in place.
        /// </summary>
        public static bool CrearDirectorio(string destino)
        {
            bool result = false;

            if (Directory.Exists(destino))
            {
                return true;
            }
            string[] ruta = destino.Split(new string[] { "\\" }, StringSplitOptions.RemoveEmptyEntries);
            string construida = "";
            foreach (string parte in ruta)
            {
                construida += BuildString(new object[] { parte, "\\" });
                if (!Directory.Exists(construida))
                {
                    try
                    {
                        Directory.CreateDirectory(construida);
                    }
                    catch
                    {
                        return result;
                    }
                }
            }
            result = true;

            return result;
        }

        public static string BuildString(object[] parts)
        {
            StringBuilder strBld = new StringBuilder();
            foreach (object part in parts)
            {
                strBld.Append(part);
            }
            return strBld.ToString();
        }

        public static ExeFile ReadExeFile(string fileName)
        {
            var exe = new ExeFile() {  };
            using (var br = new BinaryReader(File.OpenRead(fileName)))
            {
                int pos = 0;
                short nsections = 0;
                short sopt = 0;

                // Offset 60 of the DOS header holds the PE header's file offset; NumberOfSections
                // sits 6 bytes past it and SizeOfOptionalHeader 20 bytes past it.
                br.BaseStream.Seek(60, SeekOrigin.Begin);
                pos = br.ReadInt32();
                br.BaseStream.Seek(((long)pos) + 6, SeekOrigin.Begin);
                nsections = br.ReadInt16();
                br.BaseStream.Seek(((long)pos) + (4 * 5), SeekOrigin.Begin);
                sopt = br.ReadInt16();
                // Skips Characteristics and then the optional header, leaving the stream at the
                // first 40-byte section header.
                br.ReadInt16();
                br.BaseStream.Seek(sopt, SeekOrigin.Current);

                //Get File Size Without Overlay ===========================
                int Length = 0;
                for (int section = 0; section < nsections; section++)
                {
                    // Reads SizeOfRawData from each section header: 16 bytes in, then 20 more to
                    // reach the next header.
                    br.BaseStream.Seek(16, SeekOrigin.Current);
                    int newLen = br.ReadInt32();
                    Length += newLen;
                    br.BaseStream.Seek(20, SeekOrigin.Current);
                }

                // Adds the header size rounded up to the next 512-byte boundary: a table ending at
                // 504 counts as 512, and one ending exactly at 512 counts as 1024.
                Length += (int)(br.BaseStream.Position + (512 - (br.BaseStream.Position % 512)));

                br.BaseStream.Seek(0, SeekOrigin.Begin);
                exe.ExeData = br.ReadBytes(Length);

                // Each block is a 32-bit length followed by that many bytes, read only while bytes
                // remain, so a file with nothing appended yields just ExeData.
                if (br.BaseStream.Position < br.BaseStream.Length)
                {
                    var readsize = br.ReadInt32();
                    exe.Title = Encoding.UTF8.GetString(br.ReadBytes(readsize));
                }

                if (br.BaseStream.Position < br.BaseStream.Length)
                {
                    var readsize = br.ReadInt32();
                    exe.Xdelta = br.ReadBytes(readsize);
                }

                if (br.BaseStream.Position < br.BaseStream.Length)
                {
                    var readsize = br.ReadInt32();
                    // CRLF is folded to LF first, so the readme splits into the same lines with
                    // either line ending.
                    exe.Readme = Encoding.UTF8.GetString(br.ReadBytes(readsize)).Replace("\r\n", "\n").Split(new[] { "\n" }, StringSplitOptions.None);
                }
            }

            return exe;
        }
    }
}
