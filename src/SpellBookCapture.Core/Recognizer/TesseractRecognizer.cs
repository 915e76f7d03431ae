/*
 * Identifies a scanned card from its image file by reading the title and attribution text with OCR
 * and resolving those reads to candidate printings through the card resolver. RecognizeAsync loads
 * the image and reads the attribution once, then tries up to four routes in order: exact set and
 * collector, a 180° re-read, sideways re-reads and a name search. The first route that yields
 * candidates returns, and every exit logs its route and timings. Each attribution read combines a
 * sweep over small attribution crops with a targeted or whole-card read, merged field by field.
 * OCR engines live in a thread-local slot, so each thread uses its own engine.
 */
using System.Diagnostics;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using SpellBookCapture.Core.Ocr;

namespace SpellBookCapture.Core.Recognizer;

/// <summary>
/// Offline recognizer built on the Tesseract engine: reads the card's title and printed
/// attribution strip and resolves them to printings through the card resolver. A bad scan
/// ends as an empty result; failures of the resolver itself propagate to the caller.
///
/// Each worker thread lazily creates its own engine from the factory; all engines are
/// disposed together with the recognizer.
/// </summary>
public sealed class TesseractRecognizer : IRecognizer, IDisposable
{
    /// <summary>
    /// A block read that yields set and collector at or above this engine confidence ends
    /// the block sweep early.
    /// </summary>
    private const int CompleteAttributionEarlyExitConfidence = 60;

    /// <summary>
    /// Character whitelist handed to the engine for the block crops and the bottom strip, so those
    /// reads return only letters, digits, space and the listed symbols.
    /// </summary>
    private const string AttributionWhitelist = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789 /.-•·★*";

    /// <summary>
    /// Called by the thread-local slot once per thread, the first time that thread needs an engine.
    /// </summary>
    private readonly Func<IOcrEngine> _engineFactory;
    private readonly ICardResolver _resolver;
    /// <summary>
    /// Finish passed to every resolver call made by this recognizer.
    /// </summary>
    private readonly ScanFinish _sessionFinish;
    private readonly IImageSource _imageSource;
    /// <summary>
    /// Tracks every thread's engine so Dispose can reach them all through Values; ThreadLocal
    /// throws on Values unless trackAllValues is true.
    /// </summary>
    private readonly ThreadLocal<IOcrEngine> _engines;

    public TesseractRecognizer(
        Func<IOcrEngine> engineFactory,
        ICardResolver resolver,
        ScanFinish sessionFinish = ScanFinish.Nonfoil,
        IImageSource? imageSource = null)
    {
        _engineFactory = engineFactory;
        _resolver = resolver;
        _sessionFinish = sessionFinish;
        // A null image source falls back to a FileImageSource.
        _imageSource = imageSource ?? new FileImageSource();
        // No engine is built here; the factory first runs when RunEngine reads Value on a given
        // thread.
        _engines = new ThreadLocal<IOcrEngine>(_engineFactory, trackAllValues: true);
    }

    public async Task<RecognitionResult> RecognizeAsync(
        RecognitionRequest request,
        CancellationToken cancellationToken = default)
    {
        var totalWatch = Stopwatch.StartNew();
        var loadWatch = Stopwatch.StartNew();
        // The using keeps the image alive until this method returns, because every later pass,
        // including the sideways reader lambda, reads from it; a null result means the load
        // failed.
        using var image = _imageSource.TryLoad(request.ImagePath);
        loadWatch.Stop();
        if (image is null)
        {
            // Load failure is logged with zeros for every stage that never ran.
            LogRecognitionTiming(
                request.ImagePath,
                "load-failed",
                loadWatch.ElapsedMilliseconds,
                0,
                0,
                0,
                0,
                totalWatch.ElapsedMilliseconds,
                0);
            return RecognitionResult.Empty;
        }

        var attributionWatch = Stopwatch.StartNew();
        // With this flag, a block sweep that already found set and collector skips the whole-card
        // title fallback when the targeted title is weak; the read records this in
        // SkippedWholeFallback.
        var attributionRead = ReadAttributionWithMode(image, skipWholeTitleFallbackWhenSetCollector: true);
        var attribution = attributionRead.Attribution;
        attributionWatch.Stop();
        // Only the first three title alternatives go into the log line.
        var alternativesLog = attribution.TitleAlternatives.Count == 0
            ? "-"
            : string.Join(" | ", attribution.TitleAlternatives.Take(3));
        CaptureLog.Info(
            $"Recognition attribution file={request.ImagePath} " +
            $"set={attribution.SetCode ?? "-"} collector={attribution.CollectorNumber ?? "-"} " +
            $"title={attribution.Title ?? "-"} alternatives={alternativesLog} " +
            $"artSeries={attribution.IsArtSeries} token={attribution.IsToken}");

        // The main title is listed first only if it is searchable, but the alternatives are always
        // appended after it.
        var titleCandidates = new List<string>();
        if (HasSearchableTitle(attribution))
        {
            titleCandidates.Add(attribution.Title!);
        }
        titleCandidates.AddRange(attribution.TitleAlternatives);

        // Pass 1 — exact set+collector.
        long exactMs = 0;
        long sidewaysMs = 0;
        // Pass 1 runs only when both set code and collector number were read.
        if (attribution.SetCode is not null && attribution.CollectorNumber is not null)
        {
            var exactWatch = Stopwatch.StartNew();
            // When the whole-card fallback was skipped, the title was never confirmed, so an exact
            // hit is not trusted: it shrinks to its first candidate with score 0.6.
            var exact = await ResolveSetCollectorWithTokenFallback(
                attribution,
                _sessionFinish,
                titleCandidates,
                trustUntitledExact: !attributionRead.SkippedWholeFallback,
                cancellationToken);
            exactWatch.Stop();
            exactMs = exactWatch.ElapsedMilliseconds;
            // Retry only a targeted, trusted, non-token, non-art-series read whose best hit scored
            // below 0.92; for example a 0.85 hit is re-read, while a 0.95 hit or an untrusted 0.6
            // hit is not.
            if (exact.Count > 0
                && attributionRead.Mode == "targeted"
                && !attributionRead.SkippedWholeFallback
                && exact[0].Score < 0.92
                && !attribution.IsToken
                && !attribution.IsArtSeries)
            {
                // A weak match from the targeted read is re-read with the whole-card pass.
                var wholeRetryWatch = Stopwatch.StartNew();
                // forceWhole runs the block sweep again and replaces the targeted regions with one
                // sparse pass over the whole card.
                attributionRead = ReadAttributionWithMode(image, forceWhole: true);
                attribution = attributionRead.Attribution;
                wholeRetryWatch.Stop();
                // Title candidates are rebuilt from the re-read, because the retry resolves
                // against the new attribution.
                titleCandidates = new List<string>();
                if (HasSearchableTitle(attribution))
                {
                    titleCandidates.Add(attribution.Title!);
                }
                titleCandidates.AddRange(attribution.TitleAlternatives);
                var retried = await ResolveSetCollectorWithTokenFallback(
                    attribution,
                    _sessionFinish,
                    titleCandidates,
                    trustUntitledExact: true,
                    cancellationToken);
                // A retry that reads or resolves nothing keeps the targeted read's weak match.
                if (retried.Count > 0)
                {
                    exact = retried;
                }
                // Only the re-read time is added here; wholeRetryWatch stops before the retried
                // resolution runs, so that call's time goes untimed.
                exactMs += wholeRetryWatch.ElapsedMilliseconds;
                CaptureLog.Info(
                    $"Recognition targeted exact fell back to whole-card title retryMs={wholeRetryWatch.ElapsedMilliseconds} " +
                    $"file={request.ImagePath} title={attribution.Title ?? "-"} token={attribution.IsToken}");
            }
            if (exact.Count > 0)
            {
                LogRecognitionTiming(
                    request.ImagePath,
                    "exact",
                    loadWatch.ElapsedMilliseconds,
                    attributionWatch.ElapsedMilliseconds,
                    exactMs,
                    sidewaysMs,
                    0,
                    totalWatch.ElapsedMilliseconds,
                    exact.Count);
                return new RecognitionResult(exact);
            }
        }

        // Pass 2 — 180° re-read for a card scanned upside down.
        var flippedWatch = Stopwatch.StartNew();
        // Runs whenever pass 1 did not return, whether it was skipped for a missing field or
        // resolved to nothing; the rotated read clones the image and runs a full attribution read
        // on the clone.
        var flipped = ReadAttributionRotated(image, quarterTurns: 2);
        if (flipped.SetCode is not null && flipped.CollectorNumber is not null)
        {
            var flippedTitleCandidates = new List<string>();
            if (HasSearchableTitle(flipped))
            {
                flippedTitleCandidates.Add(flipped.Title!);
            }
            flippedTitleCandidates.AddRange(flipped.TitleAlternatives);
            // The flipped read is trusted outright, whatever its title read looks like.
            var flippedResult = await ResolveSetCollectorWithTokenFallback(
                flipped,
                _sessionFinish,
                flippedTitleCandidates,
                trustUntitledExact: true,
                cancellationToken);
            flippedWatch.Stop();
            var flippedMs = flippedWatch.ElapsedMilliseconds;
            if (flippedResult.Count > 0)
            {
                CaptureLog.Info(
                    $"Recognition resolved via 180-degree re-read file={request.ImagePath} " +
                    $"set={flipped.SetCode} collector={flipped.CollectorNumber}");
                LogRecognitionTiming(
                    request.ImagePath,
                    "flipped",
                    loadWatch.ElapsedMilliseconds,
                    attributionWatch.ElapsedMilliseconds,
                    exactMs,
                    sidewaysMs,
                    flippedMs,
                    totalWatch.ElapsedMilliseconds,
                    flippedResult.Count);
                return new RecognitionResult(flippedResult);
            }
        }

        // Pass 3 — sideways reads, skipped for art series and when set+collector were already read.
        if (!attribution.IsArtSeries
            && (attribution.SetCode is null || attribution.CollectorNumber is null))
        {
            var sidewaysWatch = Stopwatch.StartNew();
            // The reader delegate runs synchronously and wraps its result in a completed task; the
            // resolver delegate captures this call's cancellation token. A null result means no
            // rotation resolved.
            var sideways = await AttributionResolution.ResolveSideways(
                _sessionFinish,
                AttributionResolution.SidewaysRetryQuarterTurns,
                turns => Task.FromResult(ReadAttributionRotated(image, turns)),
                (set, cn, finish, lang) => _resolver.ResolveSetCollectorAsync(set, cn, finish, lang, cancellationToken));
            sidewaysWatch.Stop();
            sidewaysMs = sidewaysWatch.ElapsedMilliseconds;
            if (sideways is not null)
            {
                LogRecognitionTiming(
                    request.ImagePath,
                    "sideways",
                    loadWatch.ElapsedMilliseconds,
                    attributionWatch.ElapsedMilliseconds,
                    exactMs,
                    sidewaysMs,
                    0,
                    totalWatch.ElapsedMilliseconds,
                    sideways.Value.Matched.Count);
                return new RecognitionResult(sideways.Value.Matched);
            }
        }

        // Pass 4 — name search.
        if (HasSearchableTitle(attribution))
        {
            var nameWatch = Stopwatch.StartNew();
            var named = await NameCandidates(attribution.Title!, attribution, _sessionFinish, cancellationToken);
            nameWatch.Stop();
            if (named.Count > 0)
            {
                LogRecognitionTiming(
                    request.ImagePath,
                    "name",
                    loadWatch.ElapsedMilliseconds,
                    attributionWatch.ElapsedMilliseconds,
                    exactMs,
                    sidewaysMs,
                    nameWatch.ElapsedMilliseconds,
                    totalWatch.ElapsedMilliseconds,
                    named.Count);
                return new RecognitionResult(named);
            }

            // "empty-name" marks a searchable title that found nothing, apart from "empty", where
            // no route had anything to search with.
            LogRecognitionTiming(
                request.ImagePath,
                "empty-name",
                loadWatch.ElapsedMilliseconds,
                attributionWatch.ElapsedMilliseconds,
                exactMs,
                sidewaysMs,
                nameWatch.ElapsedMilliseconds,
                totalWatch.ElapsedMilliseconds,
                0);
            return RecognitionResult.Empty;
        }

        LogRecognitionTiming(
            request.ImagePath,
            "empty",
            loadWatch.ElapsedMilliseconds,
            attributionWatch.ElapsedMilliseconds,
            exactMs,
            sidewaysMs,
            0,
            totalWatch.ElapsedMilliseconds,
            0);
        return RecognitionResult.Empty;
    }

    /// <summary>
    /// Writes the single timing line for one recognition exit; a stage that never ran is passed as
    /// 0.
    /// </summary>
    private static void LogRecognitionTiming(
        string path,
        string route,
        long loadMs,
        long attributionMs,
        long exactMs,
        long sidewaysMs,
        long nameMs,
        long totalMs,
        int candidates)
    {
        CaptureLog.Info(
            $"Recognition timing file={path} route={route} candidates={candidates} " +
            $"loadMs={loadMs} attributionMs={attributionMs} exactMs={exactMs} " +
            $"sidewaysMs={sidewaysMs} nameMs={nameMs} totalMs={totalMs}");
    }

    /// <summary>
    /// Resolves a set+collector read. An exact hit is demoted when untitled exact hits are
    /// not trusted; a misread hit is demoted and leads the name search's other candidates.
    /// </summary>
    private async Task<IReadOnlyList<Candidate>> ResolveSetCollectorWithTokenFallback(
        CardAttribution attribution,
        ScanFinish finish,
        IReadOnlyList<string> titleCandidates,
        bool trustUntitledExact,
        CancellationToken cancellationToken)
    {
        // Either part of the returned tuple may be null; exact is checked first, so a misread is
        // used only when no exact hit came back.
        var (exact, misread) = await AttributionResolution.ResolveSetCollector(
            attribution,
            finish,
            titleCandidates,
            (set, cn, f, lang) => _resolver.ResolveSetCollectorAsync(set, cn, f, lang, cancellationToken));
        if (exact is not null)
        {
            // With three exact hits and trustUntitledExact false, the result is a single
            // candidate, the first hit, with its score set to 0.6.
            return trustUntitledExact
                ? exact
                : [exact[0] with { Score = 0.6 }];
        }

        if (misread is not null)
        {
            // The misread printing is demoted to 0.6 but still leads. Name-search hits follow it,
            // minus any entry with the same Scryfall id.
            var demoted = misread with { Score = 0.6 };
            var named = HasSearchableTitle(attribution)
                ? await NameCandidates(
                    attribution.Title!,
                    attribution,
                    finish,
                    cancellationToken)
                : [];
            var rest = named.Where(c => c.ScryfallId != demoted.ScryfallId).ToList();
            return [demoted, .. rest];
        }
        // Neither an exact hit nor a misread gives an empty list, which lets the caller fall
        // through to the next pass.
        return [];
    }

    /// <summary>A title worth handing to name search: it has comparable words, or — for a
    /// token or art series only — at least three letters or digits.</summary>
    private static bool HasSearchableTitle(CardAttribution attribution)
    {
        // Null, empty or whitespace titles are never searchable.
        if (string.IsNullOrWhiteSpace(attribution.Title))
        {
            return false;
        }
        if (TitleAgreement.HasComparableWords(attribution.Title))
        {
            return true;
        }
        // Title is known to be non-null here. Letters and digits are counted, so a token read as
        // "Elf" qualifies with 3, while a non-token title without comparable words is suppressed
        // and logged.
        var letters = attribution.Title!.Count(char.IsLetterOrDigit);
        if ((attribution.IsToken || attribution.IsArtSeries)
            && letters >= 3)
        {
            return true;
        }
        CaptureLog.Info(
            $"Recognition name search suppressed weakTitle='{attribution.Title}' " +
            $"set={attribution.SetCode ?? "-"} collector={attribution.CollectorNumber ?? "-"}");
        return false;
    }

    private CardAttribution ReadAttributionRotated(Image<Rgba32> image, int quarterTurns)
    {
        // Turns are taken modulo 4, so 6 becomes 2 (Rotate180). In C# the remainder keeps the
        // sign, so a negative count such as -1 gives -1 and falls to None.
        var mode = (quarterTurns % 4) switch
        {
            1 => RotateMode.Rotate90,
            2 => RotateMode.Rotate180,
            3 => RotateMode.Rotate270,
            _ => RotateMode.None,
        };
        // Zero turns reads the image as is, with no clone.
        if (mode == RotateMode.None)
        {
            return ReadAttribution(image);
        }
        // The rotation is applied to a clone so the caller's image stays upright for later passes;
        // the clone is disposed once read.
        using var rotated = image.Clone(context => context.Rotate(mode));
        return ReadAttribution(rotated);
    }

    private async Task<IReadOnlyList<Candidate>> NameCandidates(
        string title,
        CardAttribution attribution,
        ScanFinish finish,
        CancellationToken cancellationToken)
    {
        // The plain name search always runs; art series and tokens then add a second, more
        // specific query whose hits go first.
        var plain = await _resolver.SearchByNameAsync(title, finish, cancellationToken);
        if (attribution.IsArtSeries)
        {
            // Art series: the art-series query's hits lead, plain hits follow.
            var artSeries = await _resolver.SearchByNameAsync(
                AttributionParser.ArtSeriesQuery(title), finish, cancellationToken);
            return MergeFirst(artSeries, plain);
        }
        // Ordinary cards get no second query; the plain results are only reordered by the read
        // collector number.
        if (!attribution.IsToken)
        {
            // Printings matching the read collector number float up, then the pinned
            // collector's printing is promoted; without a collector the order stays as is.
            var collectorMatches = AttributionResolution.FloatCollectorMatches(
                plain,
                attribution.CollectorNumber,
                attribution.CollectorNumberIsPartial);
            return AttributionResolution.PromoteCollectorPinnedMatch(
                collectorMatches,
                attribution.CollectorNumber,
                title,
                attribution.CollectorNumberIsPartial);
        }
        // Tokens: the token-type query's hits lead, plain hits follow.
        var tokens = await _resolver.SearchByNameAsync(
            AttributionParser.TokenTypeQuery(title), finish, cancellationToken);
        return MergeFirst(tokens, plain);
    }

    /// <summary>Distinct candidates with the preferred query's results first, duplicates resolved
    /// in favor of their first (stronger-query) occurrence.</summary>
    private static IReadOnlyList<Candidate> MergeFirst(
        IReadOnlyList<Candidate> preferred, IReadOnlyList<Candidate> rest)
    {
        // Only entries of rest whose id already appears in preferred are dropped; preferred itself
        // is kept whole and in order.
        var preferredIds = preferred.Select(c => c.ScryfallId).ToHashSet();
        return [.. preferred, .. rest.Where(c => !preferredIds.Contains(c.ScryfallId))];
    }

    /// <summary>
    /// Default read, with no forced whole pass and no skipping of the title fallback; used by the
    /// rotated reads.
    /// </summary>
    internal CardAttribution ReadAttribution(Image<Rgba32> image)
    {
        return ReadAttributionWithMode(image).Attribution;
    }

    /// <summary>
    /// Prepares the image (crop to detected card bounds, then shrink to 900 px wide), runs the
    /// block sweep, then a targeted or whole-card read, and merges them: set, collector and
    /// language prefer the block, the title prefers the card-level read.
    /// </summary>
    private AttributionRead ReadAttributionWithMode(
        Image<Rgba32> image,
        bool forceWhole = false,
        bool skipWholeTitleFallbackWhenSetCollector = false)
    {
        var prepWatch = Stopwatch.StartNew();
        var bounds = AttributionStripImaging.DetectCardBounds(image);
        // The card counts as cropped whenever the detected bounds differ from the image in width
        // or height.
        var cropped = bounds.Width != image.Width || bounds.Height != image.Height;
        if (cropped || image.Width > 1400 || image.Height > 1400)
        {
            CaptureLog.Info(
                $"Recognition crop original={image.Width}x{image.Height} " +
                $"bounds={bounds.Width}x{bounds.Height}@{bounds.X},{bounds.Y} cropped={cropped}");
        }

        // Without a crop, readImage is the caller's image and must not be disposed;
        // disposeReadImage tracks whether this method owns it.
        var readImage = cropped
            ? image.Clone(context => context.Crop(bounds))
            : image;
        var disposeReadImage = cropped;
        if (readImage.Width > 900)
        {
            // A height of 0 keeps the aspect ratio, so an 1800x2520 crop becomes 900x1260.
            var resized = readImage.Clone(context => context.Resize(900, 0));
            // The intermediate crop is disposed only if this method created it; the caller's image
            // is never disposed here.
            if (disposeReadImage)
            {
                readImage.Dispose();
            }
            readImage = resized;
            disposeReadImage = true;
        }
        prepWatch.Stop();

        try
        {
            var blockWatch = Stopwatch.StartNew();
            var bounded = ReadAttributionBlock(readImage);
            blockWatch.Stop();
            var wholeWatch = Stopwatch.StartNew();
            var complete = bounded.SetCode is not null && bounded.CollectorNumber is not null;
            // When the block sweep already has both set and collector, the targeted read leaves
            // out the bottom strip pass.
            var whole = !forceWhole
                ? ReadTargetedCardAttribution(readImage, includeBottomStrip: !complete)
                : ReadWholeCardAttribution(readImage);
            var wholeLines = whole.Lines;
            var wholeMode = whole.Mode;
            var skippedWholeFallback = false;
            // A weak targeted title normally triggers a whole-card read; the whole-card read's own
            // title is never re-checked.
            if (wholeMode == "targeted" && !HasSearchableTitle(whole.Attribution))
            {
                if (skipWholeTitleFallbackWhenSetCollector && complete)
                {
                    skippedWholeFallback = true;
                    CaptureLog.Info(
                        $"Recognition skipped whole-card title fallback set={bounded.SetCode} collector={bounded.CollectorNumber}");
                }
                else
                {
                    (whole.Attribution, wholeLines, wholeMode) = ReadWholeCardAttribution(readImage);
                }
            }
            wholeWatch.Stop();

            CaptureLog.Info(
                $"Recognition OCR block={LineSummary(bounded.DebugLines)} " +
                $"wholeMode={wholeMode} whole={LineSummary(wholeLines)}");
            CaptureLog.Info(
                $"Recognition attribution timing prepMs={prepWatch.ElapsedMilliseconds} " +
                $"blockMs={blockWatch.ElapsedMilliseconds} wholeMs={wholeWatch.ElapsedMilliseconds} " +
                $"blockLines={bounded.DebugLines.Count} wholeLines={wholeLines.Count}");
            // CollectorNumberIsPartial follows whichever read supplied the collector number. The
            // token and art-series flags are set if either read set them.
            return new AttributionRead(
                new CardAttribution
                {
                    SetCode = bounded.SetCode ?? whole.Attribution.SetCode,
                    CollectorNumber = bounded.CollectorNumber ?? whole.Attribution.CollectorNumber,
                    CollectorNumberIsPartial = bounded.CollectorNumber is not null
                        ? bounded.CollectorNumberIsPartial
                        : whole.Attribution.CollectorNumberIsPartial,
                    Language = bounded.Language ?? whole.Attribution.Language,
                    Title = whole.Attribution.Title ?? bounded.Title,
                    TitleAlternatives = whole.Attribution.TitleAlternatives.Count > 0
                        ? whole.Attribution.TitleAlternatives
                        : bounded.TitleAlternatives,
                    IsToken = bounded.IsToken || whole.Attribution.IsToken,
                    IsArtSeries = bounded.IsArtSeries || whole.Attribution.IsArtSeries,
                },
                wholeMode,
                skippedWholeFallback);
        }
        finally
        {
            // Runs even if an engine call throws, so an owned crop or resized clone is always
            // released.
            if (disposeReadImage)
            {
                readImage.Dispose();
            }
        }
    }

    private (CardAttribution Attribution, IReadOnlyList<OcrLine> Lines, string Mode) ReadWholeCardAttribution(Image<Rgba32> image)
    {
        // Sparse pass over the whole card.
        var gray = AttributionStripImaging.ToGray(image);
        var lines = RunEngine(gray, OcrPageSegMode.SparseText, whitelist: null);
        return (AttributionParser.Parse(lines), lines, "whole");
    }

    private (CardAttribution Attribution, IReadOnlyList<OcrLine> Lines, string Mode) ReadTargetedCardAttribution(Image<Rgba32> image, bool includeBottomStrip)
    {
        // Boxes are fractions (x, y, width, height) of the image: name at the top 18%, middle from
        // 34% to 82% (0.34 + 0.48), bottom strip from 82% to 100% at 2x scale with the whitelist.
        var namePass = ReadRegionLines(image, (0d, 0d, 1d, 0.18), OcrPageSegMode.SingleBlock).ToList();
        var middlePass = ReadRegionLines(image, (0d, 0.34, 1d, 0.48), OcrPageSegMode.SparseText).ToList();
        var bottomPass = includeBottomStrip
            ? ReadRegionLines(image, (0d, 0.82, 1d, 0.18), OcrPageSegMode.SingleBlock, scale: 2, whitelist: AttributionWhitelist).ToList()
            : [];
        var lines = namePass.Concat(middlePass).Concat(bottomPass).ToList();
        // The title comes from the name region alone; set and collector from all regions.
        var title = AttributionParser.Parse(namePass);
        // Set, collector, language and flags come from all three regions combined, then the title
        // fields are replaced by the name-region parse.
        return (AttributionParser.Parse(lines) with
        {
            Title = title.Title,
            TitleAlternatives = title.TitleAlternatives,
        }, lines, "targeted");
    }

    private IReadOnlyList<OcrLine> ReadRegionLines(
        Image<Rgba32> image,
        (double X, double Y, double Width, double Height) box,
        OcrPageSegMode mode,
        int scale = 1,
        string? whitelist = null)
    {
        // A null crop means no lines, and the engine is not run for that region.
        var region = AttributionStripImaging.CropFraction(image, box, scale);
        return region is { } grayRegion ? RunEngine(grayRegion, mode, whitelist) : [];
    }

    /// <summary>
    /// For each attribution box cropped at 3x, three image variants (gray, binarized and inverted
    /// binarized) are each read in two page modes, up to six reads per box, and the highest-scoring
    /// parse is kept.
    /// </summary>
    private AttributionBlockRead ReadAttributionBlock(Image<Rgba32> image)
    {
        var best = new CardAttribution();
        IReadOnlyList<OcrLine> bestLines = [];
        // Starting below every possible score makes the first read always become the best.
        var bestScore = int.MinValue;
        var bestConfidence = -1;

        foreach (var box in AttributionBlockBoxes(image))
        {
            var crop = AttributionStripImaging.CropFraction(image, box, scale: 3);
            if (crop is null)
            {
                continue;
            }

            foreach (var variant in new[] { crop.Value, AttributionStripImaging.Binarize(crop.Value, invert: false), AttributionStripImaging.Binarize(crop.Value, invert: true) })
            foreach (var psm in new[] { OcrPageSegMode.SingleBlock, OcrPageSegMode.SingleLine })
            {
                var lines = RunEngine(variant, psm, AttributionWhitelist);
                // Confidence is the engine's mean for the read just made; a negative value counts
                // as 0 in the score.
                var confidence = EngineConfidence();
                var attribution = AttributionParser.Parse(lines);
                var found = (attribution.SetCode is not null ? 1 : 0) + (attribution.CollectorNumber is not null ? 1 : 0);
                // Found fields outweigh any confidence: set only at confidence 80 scores
                // 1,000,080, beating nothing at 95 (95), and both fields at 40 scores 2,000,040.
                var score = found * 1_000_000 + Math.Max(confidence, 0);
                // Ties keep the earlier read, because a read must score strictly higher to replace
                // the best.
                if (score <= bestScore)
                {
                    continue;
                }

                bestScore = score;
                best = attribution;
                bestLines = lines;
                bestConfidence = confidence;
                // A confident read with both set and collector ends the sweep.
                if (confidence >= CompleteAttributionEarlyExitConfidence
                    && attribution.SetCode is not null && attribution.CollectorNumber is not null)
                {
                    CaptureLog.Info($"Recognition block early exit conf={confidence} set={attribution.SetCode} collector={attribution.CollectorNumber}");
                    return new AttributionBlockRead(best, bestLines);
                }
            }

            // A crop whose best read has both set and collector ends the sweep as well.
            if (best.SetCode is not null && best.CollectorNumber is not null)
            {
                CaptureLog.Info($"Recognition block complete crop exit conf={bestConfidence} set={best.SetCode} collector={best.CollectorNumber}");
                return new AttributionBlockRead(best, bestLines);
            }
        }

        // Reached only when no crop produced both fields; the best partial read is returned.
        CaptureLog.Info(
            $"Recognition block best conf={bestConfidence} set={best.SetCode ?? "-"} collector={best.CollectorNumber ?? "-"} " +
            $"lines={LineSummary(bestLines)}");
        return new AttributionBlockRead(best, bestLines);
    }

    private static IEnumerable<(double X, double Y, double Width, double Height)> AttributionBlockBoxes(Image<Rgba32> image)
    {
        // The boxes are fixed fractional (X, Y, Width, Height) tuples from
        // AttributionStripImaging.
        return AttributionStripImaging.AttributionBlockCrops;
    }

    /// <summary>
    /// Shows at most eight lines, each with its text, vertical midpoint and height to two decimals,
    /// for the log.
    /// </summary>
    private static string LineSummary(IReadOnlyList<OcrLine> lines) =>
        lines.Count == 0
            ? "[]"
            : "[" + string.Join(" | ", lines.Take(8).Select(l => $"\"{l.Text}\"@y{l.MidY:0.00}h{l.Height:0.00}")) + "]";

    /// <summary>
    /// Exposes the attribution's fields directly, so the merge in ReadAttributionWithMode can read
    /// block results like an attribution, and keeps the raw lines for logging.
    /// </summary>
    private sealed record AttributionBlockRead(
        CardAttribution Attribution,
        IReadOnlyList<OcrLine> DebugLines)
    {
        public string? SetCode => Attribution.SetCode;
        public string? CollectorNumber => Attribution.CollectorNumber;
        public bool CollectorNumberIsPartial => Attribution.CollectorNumberIsPartial;
        public string? Language => Attribution.Language;
        public string? Title => Attribution.Title;
        public IReadOnlyList<string> TitleAlternatives => Attribution.TitleAlternatives;
        public bool IsToken => Attribution.IsToken;
        public bool IsArtSeries => Attribution.IsArtSeries;
    }

    /// <summary>
    /// Mode is "targeted" or "whole". SkippedWholeFallback tells the caller the weak title was
    /// never re-read across the whole card.
    /// </summary>
    private sealed record AttributionRead(CardAttribution Attribution, string Mode, bool SkippedWholeFallback = false);

    private IReadOnlyList<OcrLine> RunEngine(
        GrayImage image,
        OcrPageSegMode psm,
        string? whitelist)
    {
        // The first access of Value on a thread runs the factory, so engines are never shared
        // between threads.
        return _engines.Value!.Recognize(image, psm, whitelist);
    }

    private int EngineConfidence()
    {
        // Checking IsValueCreated first avoids building an engine just to ask for a confidence;
        // with no engine the result is -1.
        return _engines.IsValueCreated ? _engines.Value?.LastMeanConfidence ?? -1 : -1;
    }

    public void Dispose()
    {
        // Values lists the engine of every thread that created one, which is possible only because
        // trackAllValues was set.
        foreach (var engine in _engines.Values)
        {
            engine.Dispose();
        }
        // The thread-local slot is disposed after its engines, since Values cannot be read once it
        // is disposed.
        _engines.Dispose();
    }
}
