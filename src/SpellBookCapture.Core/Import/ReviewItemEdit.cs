/*
 * Holds replacement card fields that ReviewSessionItem.Apply copies onto a review item.
 */
namespace SpellBookCapture.Core.Import;

public sealed record ReviewItemEdit(
    string ScryfallId,
    string Name,
    string SetCode,
    string CollectorNumber,
    string Finish,
    int Count,
    double Confidence);
