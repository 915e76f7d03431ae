/*
 * Tests the scanner resolution levels, the validation of capture settings, the JSON settings store
 * and the capture log file. The log's path is shared by the whole process, so the log test
 * switches it and then restores the old value.
 */
using SpellBookCapture.Core.Import;
using SpellBookCapture.Core.Scanner;

namespace SpellBookCapture.Core.Tests;

public class SettingsTests
{
    [Fact]
    public void ScanResolutionsMapDpiToLevels()
    {
        // A DPI of 0 gives the default Balanced level, and out-of-range values are clamped to a
        // level.
        Assert.Equal(ScanResolution.Balanced, ScanResolutions.FromDpi(0));
        Assert.Equal(ScanResolution.Fast, ScanResolutions.FromDpi(290));
        Assert.Equal(ScanResolution.Quick, ScanResolutions.FromDpi(250));
        Assert.Equal(ScanResolution.Best, ScanResolutions.FromDpi(5000));
        Assert.Equal("Sharp", ScanResolution.Sharp.Label());
        Assert.Equal("600 dpi", ScanResolution.Sharp.DisplayValue());
        // As these cases show, the highest supported value at or below the request is picked (400
        // gives 300), the lowest when all are above it (100 gives 150), and null when the list is
        // empty.
        Assert.Equal(300, ScanResolutions.BestSupported(400, [150, 300, 600]));
        Assert.Equal(150, ScanResolutions.BestSupported(100, [150, 300, 600]));
        Assert.Null(ScanResolutions.BestSupported(400, []));
    }

    [Fact]
    public void ValidateListsEveryProblem()
    {
        Assert.True(new CaptureSettings("http://127.0.0.1:5080", "/scans").Validate().IsValid);
        // Four separate faults are expected, each listed: an ftp scheme, a blank scan folder, an
        // empty condition and a negative cost.
        var result = new CaptureSettings("ftp://host", " ", DefaultCondition: "", DefaultAcquisitionCost: -1m).Validate();
        Assert.False(result.IsValid);
        Assert.Equal(4, result.Errors.Count);
        // A relative address fails as well.
        Assert.False(new CaptureSettings("/relative", "/scans").Validate().IsValid);
    }

    [Fact]
    public void StoreRoundTripsAndLoadsNullOnBadFiles()
    {
        // The nested folder does not exist yet, so Load must return null and Save must create the
        // folder.
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "nested", "settings.json");
        var store = new CaptureSettingsStore(path);
        Assert.Null(store.Load());

        var settings = new CaptureSettings("https://api.example", "/scans", WorkspaceId: "ws-1", DefaultAcquisitionCost: 0.25m, OnboardingCompleted: true);
        store.Save(settings);
        // The record equality compares every field after the round trip.
        Assert.Equal(settings, store.Load());

        File.WriteAllText(path, "{ not json");
        // A malformed file loads as null instead of throwing.
        Assert.Null(store.Load());
    }

    [Fact]
    public void CaptureLogAppendsLevelledLines()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "logs", "capture.log");
        // The log path is process-wide, so it is restored in finally to keep other tests from
        // writing here.
        var previous = CaptureLog.Path;
        CaptureLog.UsePathForCurrentProcess(path);
        try
        {
            CaptureLog.Info("hello");
            CaptureLog.Error("broke", new InvalidOperationException("bad"));
        }
        finally
        {
            CaptureLog.UsePathForCurrentProcess(previous);
        }

        var text = File.ReadAllText(path);
        Assert.Contains("[info] hello", text);
        // An error line carries the exception's type and message after the text.
        Assert.Contains("[error] broke: System.InvalidOperationException: bad", text);
        // A whitespace-only path is rejected.
        Assert.Throws<ArgumentException>(() => CaptureLog.UsePathForCurrentProcess(" "));
    }
}
