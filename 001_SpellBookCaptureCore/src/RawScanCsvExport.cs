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

    public static string Generate(IReadOnlyList<RawScanCard> cards, string language)
    {
        var csv = new StringBuilder(Header).Append("\r\n");
        foreach (var card in cards)
        {
            string[] fields =
            [
                card.ScryfallId,
                card.Name,
                card.SetCode,
                card.CollectorNumber,
                FinishValue(card.Finish),
                card.Condition,
                language,
                card.Price?.ToString("0.00", CultureInfo.InvariantCulture) ?? "",
                card.Status.ToString(),
            ];
            csv.AppendJoin(',', fields.Select(Quote)).Append("\r\n");
        }

        return csv.ToString();
    }

    public static string SuggestedFilename(string date) => $"spellbook-capture-raw-{date}.csv";

    public static string FinishValue(ScanFinish finish) => finish == ScanFinish.Foil ? "foil" : "nonfoil";

    private static string Quote(string field) =>
        field.IndexOfAny([',', '"', '\r', '\n']) < 0 ? field : "\"" + field.Replace("\"", "\"\"") + "\"";
}
