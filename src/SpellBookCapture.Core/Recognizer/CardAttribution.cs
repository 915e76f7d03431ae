namespace SpellBookCapture.Core.Recognizer;

/// <summary>
/// Attribution extracted from a single card view.
/// </summary>
public sealed record CardAttribution
{
    /// <summary>Printed collector number (e.g., "23", "0023"), or null when not legible.</summary>
    public string? CollectorNumber { get; init; }

    /// <summary>
    /// True when the recognizer saw fewer digits on the card than the
    /// canonical character count of the printed collector number,
    /// indicating the card was captured without its full footer.
    /// </summary>
    public bool CollectorNumberIsPartial { get; init; }

    /// <summary>Lowercase set code from the printed footer (e.g., "blc", "blb").</summary>
    public string? SetCode { get; init; }

    /// <summary>ISO 639-1 language code from the printed footer (e.g., "en", "de").</summary>
    public string? Language { get; init; }

    /// <summary>Card title or custom name (e.g., "Legolas Greenleaf", "Island").</summary>
    public string? Title { get; init; }

    /// <summary>Alternative title readings.</summary>
    public IReadOnlyList<string> TitleAlternatives { get; init; } = [];

    /// <summary>True when the card is a token.</summary>
    public bool IsToken { get; init; }

    /// <summary>True when the card is an art-series card.</summary>
    public bool IsArtSeries { get; init; }
}
