namespace SpellBookCapture.Core.Recognizer;

/// <summary>
/// Constraints the operator supplies for a manual card lookup: a card
/// name, optionally narrowed by set code and collector number.
/// </summary>
public sealed record ManualCardSearchQuery(
    string Name,
    string? SetCode = null,
    string? CollectorNumber = null);
