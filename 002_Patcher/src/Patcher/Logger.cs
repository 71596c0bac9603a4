/*
 * Appends timestamped, level-tagged lines to one log file per process run, reached through a
 * lazily created shared instance. The constructor creates a logs folder under the current
 * directory and picks the file name. Each Log call then opens, appends to and closes that file
 * while holding a lock.
 */
namespace Patcher;

public class Logger
{
    private static Logger? _instance;
    private readonly string _logPath;
    private readonly object _lock = new();

    private Logger()
    {
        var logDir = Path.Combine(Environment.CurrentDirectory, "logs");
        Directory.CreateDirectory(logDir);
        // The name has one-second resolution, so two runs started in the same second append to the
        // same file.
        _logPath = Path.Combine(logDir, $"patcher_{DateTime.Now:yyyyMMdd_HHmmss}.log");
    }

    public static Logger Instance => _instance ??= new Logger();

    public void Log(string level, string message)
    {
        var timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
        var logMessage = $"[{timestamp}] [{level}] {message}";

        lock (_lock)
        {
            // Write failures are swallowed, so a logging call never throws into its caller.
            try
            {
                File.AppendAllText(_logPath, logMessage + Environment.NewLine);
            }
            catch { }
        }
    }

    public void Info(string message) => Log("INFO", message);
    public void Warning(string message) => Log("WARN", message);
    public void Error(string message) => Log("ERROR", message);
    public void Error(string message, Exception ex) => Log("ERROR", $"{message}: {ex}");
    public void Debug(string message) => Log("DEBUG", message);
}
