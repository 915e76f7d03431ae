/*
 * Turns scan image paths into Avalonia bitmaps for XAML bindings, at one of three decode widths,
 * and defines the row view model for a scanned card. The three converters all call LoadBitmap.
 * LoadBitmap first checks a shared cache under CacheGate, then decodes from disk outside the lock
 * and stores the result through CacheBitmap. Cached bitmaps are held only weakly, so an entry can
 * outlive its bitmap and is then decoded again. A file whose length or write time has changed is
 * also decoded again.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Avalonia.Data.Converters;
using Avalonia.Media.Imaging;
using SpellBookCapture.Core;

namespace SpellBookCapture.App.ViewModels;

public static class ScanImageConverter
{
    /// <summary>
    /// The width is part of the cache key, so one file can hold up to three cache entries, one per
    /// converter.
    /// </summary>
    private const int PreviewDecodeWidth = 2600;
    private const int ThumbnailDecodeWidth = 120;
    private const int HoverPreviewDecodeWidth = 900;
    /// <summary>
    /// When an insert pushes the count past this cap, exactly one least-recently-used entry is
    /// removed, so the 97th entry evicts one.
    /// </summary>
    private const int MaxCachedBitmaps = 96;

    private static readonly object CacheGate = new();
    private static readonly Dictionary<string, CacheEntry> Cache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Increases on every hit and insert, always under CacheGate, and serves as the recency stamp
    /// for eviction.
    /// </summary>
    private static long _cacheTick;

    private static Bitmap? LoadBitmap(string? path, int decodeWidth)
    {
        // A null, blank or missing path yields null, so the bound image shows nothing and nothing
        // is logged.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return null;
        }

        var file = new FileInfo(path);
        // The full path plus the width, for example "C:\scans\a.jpg|120". The dictionary compares
        // keys case-insensitively.
        var key = $"{Path.GetFullPath(path)}|{decodeWidth}";
        lock (CacheGate)
        {
            // A hit needs matching size and write time and a live weak target. Otherwise the code
            // falls through and decodes again.
            if (Cache.TryGetValue(key, out var cached) &&
                cached.Length == file.Length &&
                cached.LastWriteUtc == file.LastWriteTimeUtc &&
                cached.TryGetBitmap(out var bitmap))
            {
                cached.LastAccess = ++_cacheTick;
                return bitmap;
            }
        }

        // Decoding runs outside the lock. Two callers with the same key may both decode, and the
        // later CacheBitmap call overwrites the earlier entry.
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            using var stream = File.OpenRead(path);
            var decoded = Bitmap.DecodeToWidth(stream, decodeWidth, BitmapInterpolationMode.HighQuality);
            stopwatch.Stop();
            if (stopwatch.ElapsedMilliseconds > 250)
            {
                CaptureLog.Info($"Scan preview decode path={path} width={decodeWidth} elapsedMs={stopwatch.ElapsedMilliseconds}");
            }
            return CacheBitmap(key, decoded, file);
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            if (stopwatch.ElapsedMilliseconds > 250)
            {
                CaptureLog.Info($"Scan preview decode failed path={path} width={decodeWidth} elapsedMs={stopwatch.ElapsedMilliseconds}");
            }
            // Every failure is logged as an error. Returning null lets the binding show no image.
            CaptureLog.Error("Scan preview decode failed path=" + path, ex);
            return null;
        }
    }

    private static Bitmap? CacheBitmap(string key, Bitmap bitmap, FileInfo file)
    {
        lock (CacheGate)
        {
            // The new entry gets the highest tick, so the eviction below never removes it.
            Cache[key] = new CacheEntry(bitmap, file.Length, file.LastWriteTimeUtc, ++_cacheTick);
            if (Cache.Count > MaxCachedBitmaps)
            {
                // Sorts all entries by LastAccess and takes the smallest, which is the entry
                // touched longest ago.
                var oldestKey = Cache.OrderBy(pair => pair.Value.LastAccess).FirstOrDefault().Key;
                if (!string.IsNullOrEmpty(oldestKey))
                {
                    Cache.Remove(oldestKey);
                }
            }
        }

        return bitmap;
    }

    public static readonly IValueConverter PathToBitmap =
        new FuncValueConverter<string?, Bitmap?>(path => LoadBitmap(path, PreviewDecodeWidth));

    public static readonly IValueConverter PathToThumbnail =
        new FuncValueConverter<string?, Bitmap?>(path => LoadBitmap(path, ThumbnailDecodeWidth));

    public static readonly IValueConverter PathToHoverPreview =
        new FuncValueConverter<string?, Bitmap?>(path => LoadBitmap(path, HoverPreviewDecodeWidth));

    private sealed class CacheEntry
    {
        /// <summary>
        /// The bitmap is held weakly, so the cache does not keep it alive. Once it is collected,
        /// TryGetBitmap fails.
        /// </summary>
        private readonly WeakReference<Bitmap> _bitmap;

        public CacheEntry(Bitmap bitmap, long length, DateTime lastWriteUtc, long lastAccess)
        {
            _bitmap = new WeakReference<Bitmap>(bitmap);
            Length = length;
            LastWriteUtc = lastWriteUtc;
            LastAccess = lastAccess;
        }

        public long Length { get; }
        public DateTime LastWriteUtc { get; }
        public long LastAccess { get; set; }

        public bool TryGetBitmap(out Bitmap? bitmap)
        {
            return _bitmap.TryGetTarget(out bitmap);
        }
    }
}

/// <summary>
/// A read-only grid row for one scanned card. The set code is upper-cased, and the finish is shown
/// as RawScanCsvExport.FinishValue formats it.
/// </summary>
public sealed class ScanRowViewModel : ViewModelBase
{
    public ScanRowViewModel(int order, RawScanCard card)
    {
        Order = order;
        Card = card;
    }

    public int Order { get; }
    public string Name => Card.Name;
    public string SetCode => Card.SetCode.ToUpperInvariant();
    public string Finish => RawScanCsvExport.FinishValue(Card.Finish);
    public RawScanCard Card { get; }
}
