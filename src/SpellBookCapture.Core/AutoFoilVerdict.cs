/*
 * Wraps a numeric score as a CardEvent with a fixed event string.
 */
namespace SpellBookCapture.Core;
public sealed record AutoFoilVerdict(double Score) : CardEvent("AUTO_FOIL_VERDICT");
