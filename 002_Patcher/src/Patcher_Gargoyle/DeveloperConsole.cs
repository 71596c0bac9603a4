/*
 * Writes log lines to a console window that exists only after Create has been called for
 * --console. Without that window, the Console output is not seen. Write.Download lines are green,
 * all other log lines are yellow, and both get an arrow prefix.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Patcher_Gargoyle
{
    internal class DeveloperConsole
    {
        [DllImport("kernel32")]
        private static extern bool AllocConsole();

        public static void Create()
        {
            AllocConsole();
        }

        private static List<string> lLog = new List<string>();

        public static class Write
        {
            public static void Download(string Text)
            {
                Console.ForegroundColor = ConsoleColor.Green;
                Console.WriteLine(" -> " + Text);
            }

            public static void Log(string Text)
            {
                Console.ForegroundColor = ConsoleColor.Yellow;
                Console.WriteLine(" -> " + Text);
            }
        }
    }
}
