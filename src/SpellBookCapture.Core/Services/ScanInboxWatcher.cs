namespace SpellBookCapture.Core.Services;

/// <summary>
/// The capture intake: polls the scanner inbox and moves each complete image into the current bin
/// folder, then reports the moved file. Images already in the inbox when it starts are taken too.
/// </summary>
public sealed class ScanInboxWatcher : IDisposable
{
    private static readonly string[] ImageExtensions = [".png", ".jpg", ".jpeg", ".tif", ".tiff", ".bmp"];

    private readonly string _inbox;
    private readonly Func<string> _binFolder;
    private readonly Action<string> _arrived;
    private readonly Timer _timer;
    private Dictionary<string, long> _lastSizes = [];
    private int _polling;

    public ScanInboxWatcher(string inbox, Func<string> binFolder, Action<string> arrived, TimeSpan? interval = null)
    {
        _inbox = inbox;
        _binFolder = binFolder;
        _arrived = arrived;
        Directory.CreateDirectory(inbox);
        _timer = new Timer(_ => Poll(), null, TimeSpan.Zero, interval ?? TimeSpan.FromMilliseconds(500));
    }

    public static bool IsImage(string path) => ImageExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    /// <summary>The image files in a folder; 0 when it doesn't exist.</summary>
    public static int CountImages(string folder) =>
        Directory.Exists(folder) ? Directory.EnumerateFiles(folder).Count(IsImage) : 0;

    /// <summary>
    /// A file counts as complete once its size held still, above zero, between two polls; one still
    /// being written waits for the next poll.
    /// </summary>
    private void Poll()
    {
        if (Interlocked.Exchange(ref _polling, 1) == 1)
        {
            return;
        }

        try
        {
            var sizes = Directory.EnumerateFiles(_inbox).Where(IsImage).ToDictionary(path => path, path => new FileInfo(path).Length);
            foreach (var (path, size) in sizes)
            {
                if (size > 0 && _lastSizes.GetValueOrDefault(path) == size && TryMove(path) is { } moved)
                {
                    sizes.Remove(path);
                    _arrived(moved);
                }
            }

            _lastSizes = sizes;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            CaptureLog.Error("Scanner inbox poll failed for " + _inbox, ex);
        }
        finally
        {
            Volatile.Write(ref _polling, 0);
        }
    }

    /// <summary>Moves the file under a name not yet taken in the bin folder; null while it can't be moved.</summary>
    private string? TryMove(string path)
    {
        var folder = _binFolder();
        Directory.CreateDirectory(folder);
        var name = Path.GetFileNameWithoutExtension(path);
        var extension = Path.GetExtension(path);
        var target = Path.Combine(folder, name + extension);
        for (var copy = 2; File.Exists(target); copy++)
        {
            target = Path.Combine(folder, $"{name}-{copy}{extension}");
        }

        try
        {
            File.Move(path, target);
            CaptureLog.Info($"Scanner inbox moved {path} to {target}");
            return target;
        }
        catch (IOException)
        {
            return null;
        }
    }

    public void Dispose() => _timer.Dispose();
}
