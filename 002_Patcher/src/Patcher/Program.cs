/*
 * Entry point for the Windows Forms patcher, with two modes chosen by the first argument. In
 * update mode it copies the running executable over Patcher.exe in its own folder, retrying while
 * the old process holds the file, then starts that copy and exits. Otherwise it starts logging and
 * installs handlers that log and show unhandled errors. It then loads config.json from the
 * executable's folder and runs PatcherForm until the form closes. A missing or unreadable config
 * shows an error and exits.
 */
using System.Text.Json;
using System.IO;

namespace Patcher;

internal static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        // The self-update starts the new copy as "_Patcher.exe update": it takes the place of
        // Patcher.exe once the old one has exited, and starts it.
        if (args.Length > 0 && args[0] == "update")
        {
            // The target sits beside this executable, not in the working directory.
            var target = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Patcher.exe");
            // Up to 50 tries spaced 200 ms apart give the old process about 10 seconds to exit and
            // release the file; a successful copy breaks out.
            for (var tries = 0; tries < 50; tries++)
            {
                try { File.Delete(target); File.Copy(Application.ExecutablePath, target); break; }
                catch (Exception) { Thread.Sleep(200); }
            }
            // Shell execute starts the replaced Patcher.exe as a separate process, and this copy
            // then returns and exits.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(target) { UseShellExecute = true });
            return;
        }

        // The first use of Logger.Instance creates the log file under the working directory's logs
        // folder.
        var logger = Logger.Instance;
        logger.Info("=== Patcher Starting ===");
        logger.Info($"Working directory: {Environment.CurrentDirectory}");
        logger.Info($"Base directory: {AppDomain.CurrentDomain.BaseDirectory}");

        // These WinForms settings must be applied before any form is created.
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        // Global exception handlers
        Application.ThreadException += (s, e) =>
        {
            logger.Error("Unhandled thread exception", e.Exception);
            MessageBox.Show($"Unhandled error: {e.Exception.Message}\n\nCheck logs folder for details.", "Fatal Error",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        };

        // ExceptionObject is typed as object and may not be an Exception, so ex and its Message
        // can be null here.
        AppDomain.CurrentDomain.UnhandledException += (s, e) =>
        {
            var ex = e.ExceptionObject as Exception;
            logger.Error("Unhandled AppDomain exception", ex);
            MessageBox.Show($"Fatal error: {ex?.Message}\n\nCheck logs folder for details.", "Fatal Error",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        };

        // Load config
        var configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.json");
        logger.Info($"Looking for config at: {configPath}");

        // The config is looked up beside the executable, while the patched files resolve against
        // the working directory.
        if (!File.Exists(configPath))
        {
            logger.Error("Config file not found: " + configPath);
            MessageBox.Show("Config file not found: config.json", "Error",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        PatcherConfig config;
        try
        {
            var json = File.ReadAllText(configPath);
            logger.Info($"Config file loaded: {json.Length} bytes");
            // A missing manifestUrl makes the deserializer throw. A JSON literal null yields null
            // here, and then config.ManifestUrl on the next line throws inside this try. Both
            // cases reach the catch below.
            config = JsonSerializer.Deserialize<PatcherConfig>(json)!;
            logger.Info($"Config parsed - Manifest URL: {config.ManifestUrl}");
        }
        catch (Exception ex)
        {
            logger.Error("Failed to load config", ex);
            MessageBox.Show($"Failed to load config: {ex.Message}", "Error",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        try
        {
            var form = new PatcherForm(config);
            logger.Info("PatcherForm created, starting application");
            // Blocks on the message loop until the form closes; any exception escaping it is
            // logged and shown below.
            Application.Run(form);
            logger.Info("Application exited normally");
        }
        catch (Exception ex)
        {
            logger.Error("Application error", ex);
            MessageBox.Show($"Application error: {ex.Message}\n\nCheck logs folder for details.", "Error",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
