using System.Globalization;
using System.Text;

namespace SpellBookCapture.Core;

public enum ScanStatus
{
    Confirmed,
    AutoPlaced,
    NeedsCorrection,
    Skipped
}

/// <summary>One scanned card as the raw CSV writes it.</summary>
public sealed record RawScanCard(
    string ScryfallId,
    string Name,
    string SetCode,
    string CollectorNumber,
    ScanFinish Finish,
    string Condition,
    double? Price,
    ScanStatus Status);

/// <summary>One scanned card in the ManaBox import's terms.</summary>
public sealed record ManaboxExportCard(
    string ScryfallId,
    string Name,
    string SetCode,
    string CollectorNumber,
    ScanFinish Foil,
    string Condition);

/// <summary>
/// Deterministic raw CSV: a header, then one row per card in the given order, RFC 4180 quoting and
/// invariant culture, so the same cards always give the same bytes.
/// </summary>
public static class RawScanCsvExport
{
    public const string Header = "scryfall_id,name,set_code,collector_number,finish,condition,language,price_usd,status";

    public static string Generate(IReadOnlyList<RawScanCard> cards, string language) =>
        Write(Header, cards.Select(card => new[]
        {
            card.ScryfallId,
            card.Name,
            card.SetCode,
            card.CollectorNumber,
            FinishValue(card.Finish),
            card.Condition,
            language,
            card.Price?.ToString("0.00", CultureInfo.InvariantCulture) ?? "",
            card.Status.ToString(),
        }));

    public static string SuggestedFilename(string date) => $"spellbook-capture-raw-{date}.csv";

    public static string FinishValue(ScanFinish finish) => finish == ScanFinish.Foil ? "foil" : "nonfoil";

    /// <summary>The header, then one CRLF-ended line per row, each field quoted as RFC 4180 asks.</summary>
    internal static string Write(string header, IEnumerable<string[]> rows)
    {
        var csv = new StringBuilder(header).Append("\r\n");
        foreach (var fields in rows)
        {
            csv.AppendJoin(',', fields.Select(Quote)).Append("\r\n");
        }

        return csv.ToString();
    }

    private static string Quote(string field) =>
        field.IndexOfAny([',', '"', '\r', '\n']) < 0 ? field : "\"" + field.Replace("\"", "\"\"") + "\"";
}

/// <summary>
/// Deterministic ManaBox import CSV, written like the raw one: a header in ManaBox's import terms, then one
/// row per card in the given order, each a single copy.
/// </summary>
public static class ManaboxCsvExport
{
    public const string Header = "Name,Set code,Collector number,Foil,Quantity,Scryfall ID,Condition";

    public static string Generate(IReadOnlyList<ManaboxExportCard> cards) =>
        RawScanCsvExport.Write(Header, cards.Select(card => new[]
        {
            card.Name,
            card.SetCode,
            card.CollectorNumber,
            card.Foil == ScanFinish.Foil ? "foil" : "normal",
            "1",
            card.ScryfallId,
            card.Condition,
        }));

    public static string SuggestedFilename(string date) => $"spellbook-capture-manabox-{date}.csv";
}
