using System.Runtime.InteropServices;

namespace Patcher_Gargoyle
{
    internal static partial class Install
    {
        /// <summary>
        /// The Windows shell link object, filled in through IShellLinkW.
        /// </summary>
        [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
        private class ShellLink
        {
        }
    }
}
