/*
 * Holds the update server locations and the fixed names used across the patcher. Patchlist and
 * Files are rebuilt from Root on every read, so replacing Root at startup redirects both. For
 * example, a Root of "R/" gives "R/patchlist.txt" for the list and "R/files/" as the base for
 * downloads.
 */
using System;

namespace Patcher_Gargoyle
{
    internal static class Config
    {
        public const string KeyModulus =
            "ab8c70d447ab0d39189a187e5a4518575cfbd0fc284aafd1c57164af4d9d7ae7d3386fa5466bc77006e0f1fb17b2b8a8945c310356b548e2e7f16b1fc9734f11b80ea5f76b98084a60dc5edc063227140a927670c656b312780b7e9ef76ffbe6cb11db7cb071b93004266a1dd29ea80572be825b27140e1ac85208f7dd795c9924d158083f346b84e75fccf905d5cad6d9d7cd4f5519c1797e92315c354632a7e92b7c6faa099a52725ca380ce1a0a6802df8a7fe282e860fecf867115cb4094ce8cf4543a272eec7e621aee6c0890470964ba4281d143b413b97f3e277b1ef207a97f5a901fbdccc837e1f2e23bbf173234a119f68ea6bc253af186532028bf9e846fb34f3658324143d73658efda95da670c9bff7abe9e11841bfd5643273de6342ab124707c5dffcfcf6e151aeb9aeca87671655ad48fe75da98c308e89b36b059d564394f68dbe7540dafa1b9b6c69cd8592b08dded3c542608917e3b82c3500c91ca7e373be82accc78c188fe158e74d4ad3495b60929a25b1a8c1fd93b";

        public static string Patchlist => Root + "patchlist.txt";

        public static string Files => Root + "files/";

        // swapped via --patch-url=
        public static string Root = "https://updates.example/";

        // the base URL must always end with '/' (App.OnStartup enforces that)

        public const string StartExe = "Gargoyle.exe";

        public const string ConfigExe = "config.exe";

        /// <summary>
        /// True when the Mono runtime type can be found, which means the process is running under
        /// Mono rather than the .NET Framework.
        /// </summary>
        public static readonly bool OnMono = Type.GetType("Mono.Runtime") != null;
    }
}
