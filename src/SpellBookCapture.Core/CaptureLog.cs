/*
 * Appends timestamped, level-tagged lines to one log file shared across the process, with a single
 * lock guarding both the current path and each write. The path starts from an environment variable
 * or a per-user default and can be swapped at runtime; any failure while writing is swallowed.
 */
namespace SpellBookCapture.Core;

public static class CaptureLog
{
    private static readonly object Gate = new();
    private static string _path = DefaultPath();

    // Read under the same gate that Write/UsePathForCurrentProcess take, so path state is
    // never read mid-swap.
    public static string Path
    {
        get
        {
            lock (Gate)
            {
                return _path;
            }
        }
    }

    public static void UsePathForCurrentProcess(string path)
    {
        // Null, empty and whitespace paths are rejected before the lock is taken, so the current
        // path stays unchanged.
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new ArgumentException("Log path cannot be empty.", nameof(path));
        }

        lock (Gate)
        {
            _path = path;
        }
    }

    public static void Info(string message) => Write("info", message);

    public static void Error(string message, Exception? exception = null)
        => Write("error", exception is null ? message : $"{message}: {exception}");

    private static void Write(string level, string message)
    {
        try
        {
            lock (Gate)
            {
                // Directory creation and the append both happen inside the lock, so a path swap
                // cannot land between them.
                var path = _path;
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
                File.AppendAllText(path, $"{DateTimeOffset.Now:O} [{level}] {message}{Environment.NewLine}");
            }
        }
        catch
        {
            // Logging must never interfere with scanning/export/import.
        }
    }

    private static string DefaultPath()
    {
        // The environment override takes precedence; otherwise the log goes under the user's local
        // application data folder.
        var configured = Environment.GetEnvironmentVariable("SPELLBOOK_CAPTURE_LOG_PATH");
        if (!string.IsNullOrWhiteSpace(configured))
        {
            return configured;
        }

        return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SpellBookCapture", "capture.log");
    }
}
