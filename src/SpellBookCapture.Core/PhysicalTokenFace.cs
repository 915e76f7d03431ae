/*
 * Immutable token face record whose USD price may be left unset (null).
 */
namespace SpellBookCapture.Core;

public sealed record PhysicalTokenFace(string Name, string SetCode, string CollectorNumber, double? PriceUsd = null);
