/*
 * Tests the OCR engine and the recognizer against a sample card image. OnePrintingResolver stands
 * in for the card lookup: it answers only set m11 number 146, and it logs every query, so a test
 * can see which set and number the recognizer read from the image. The tests check where the
 * engine places a text line, that a character whitelist applies to one call only, and what the
 * recognizer returns for a weak match, a missing file, a blank image and a missing language.
 */
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SpellBookCapture.Core;
using SpellBookCapture.Core.Ocr;
using SpellBookCapture.Core.Recognizer;

namespace SpellBookCapture.Core.Tests;

public class OcrTests
{
    /// <summary>
    /// Resolved from the test assembly's base directory, so the image must be copied to the output
    /// folder under Data.
    /// </summary>
    internal static readonly string CardPng = Path.Combine(AppContext.BaseDirectory, "Data", "card.png");

    /// <summary>Answers only the printing it was built for, at the given score and for the first answers
    /// questions, and records what it was asked.</summary>
    internal sealed class OnePrintingResolver(double score = 1.0, int answers = int.MaxValue) : ICardResolver
    {
        /// <summary>
        /// One "setCode collectorNumber" entry per call, in call order, including calls that got no
        /// answer.
        /// </summary>
        public List<string> Asked { get; } = [];

        public Task<IReadOnlyList<Candidate>> ResolveSetCollectorAsync(string? setCode, string collectorNumber, ScanFinish finish, string language, CancellationToken cancellationToken = default)
        {
            Asked.Add($"{setCode} {collectorNumber}");
            // The count is checked after the Add, so with answers: 1 the first call can hit and
            // every later one gets an empty list. The number is normalized first, so a read such
            // as "0146" matches as long as it normalizes to "146".
            IReadOnlyList<Candidate> hit = Asked.Count <= answers && string.Equals(setCode, "m11", StringComparison.OrdinalIgnoreCase) && AttributionParser.NormalizeCollectorNumber(collectorNumber) == "146"
                ? [new Candidate("sf-bolt", "Lightning Bolt", "m11", "146", finish, score, Usd: 1.5)]
                : [];
            return Task.FromResult(hit);
        }

        /// <summary>
        /// Always empty, so a candidate can only come from the set and number lookup.
        /// </summary>
        public Task<IReadOnlyList<Candidate>> SearchByNameAsync(string query, ScanFinish finish, CancellationToken cancellationToken = default) =>
            Task.FromResult<IReadOnlyList<Candidate>>([]);
    }

    [Fact]
    public void EngineReadsAndPlacesALine()
    {
        using var image = Image.Load<Rgba32>(CardPng);
        using var engine = new TesseractOcrEngine();
        var lines = engine.Recognize(AttributionStripImaging.ToGray(image), OcrPageSegMode.SparseText);

        var title = Assert.Single(lines, line => line.Text.Contains("Lightning"));
        // These ranges only fit positions scaled to the image height: the title's middle sits
        // between 4% and 10% down the card.
        Assert.InRange(title.MidY, 0.04, 0.10);
        Assert.InRange(title.Height, 0.01, 0.08);
        // Set by the most recent Recognize call.
        Assert.InRange(engine.LastMeanConfidence, 1, 100);

        // A whitelist holds for its own call only.
        Assert.DoesNotContain(engine.Recognize(AttributionStripImaging.ToGray(image), OcrPageSegMode.SparseText, "0123456789"), line => line.Text.Contains("Lightning"));
        // The same engine, called without a whitelist, reads the word again, which shows the
        // digit-only whitelist did not persist.
        Assert.Contains(engine.Recognize(AttributionStripImaging.ToGray(image), OcrPageSegMode.SparseText), line => line.Text.Contains("Lightning"));
    }

    [Fact]
    public async Task RecognizerResolvesTheCardsPrintedSetAndNumber()
    {
        var resolver = new OnePrintingResolver();
        using var recognizer = new TesseractRecognizer(() => new TesseractOcrEngine(), resolver);

        var result = await recognizer.RecognizeAsync(new RecognitionRequest(CardPng));

        Assert.Equal("sf-bolt", Assert.Single(result.Candidates).ScryfallId);
        // The first query carries the set in upper case and the number with or without a leading
        // zero, so it is the printed set and number as read.
        Assert.Matches("^M11 0?146$", resolver.Asked[0]);
    }

    [Fact]
    public async Task AWeakMatchStandsWhenTheWholeCardRetryResolvesNothing()
    {
        // Only the first query hits, and only with a 0.8 score.
        var resolver = new OnePrintingResolver(score: 0.8, answers: 1);
        using var recognizer = new TesseractRecognizer(() => new TesseractOcrEngine(), resolver);

        var hit = Assert.Single((await recognizer.RecognizeAsync(new RecognitionRequest(CardPng))).Candidates);

        Assert.Equal(("sf-bolt", 0.8), (hit.ScryfallId, hit.Score));
        // The second query repeats the same set and number and gets nothing back, yet the 0.8 hit
        // from the first query is still the result.
        Assert.Matches("^M11 0?146$", resolver.Asked[1]);
    }

    [Fact]
    public async Task NoCardGivesAnEmptyResult()
    {
        using var recognizer = new TesseractRecognizer(() => new TesseractOcrEngine(), new OnePrintingResolver());
        // A missing file gives the shared Empty instance itself, not an equal copy.
        Assert.Same(RecognitionResult.Empty, await recognizer.RecognizeAsync(new RecognitionRequest("/no/such/card.png")));

        var blank = Path.Combine(Directory.CreateTempSubdirectory().FullName, "blank.png");
        // A plain light grey 300x420 image with no text on it.
        using (var image = new Image<Rgba32>(300, 420, new Rgba32(240, 240, 240))) image.SaveAsPng(blank);
        Assert.Empty((await recognizer.RecognizeAsync(new RecognitionRequest(blank))).Candidates);
        // An unknown language makes the constructor throw.
        Assert.Throws<InvalidOperationException>(() => new TesseractOcrEngine(language: "xx-missing"));
    }
}
