namespace SpellBookCapture.Core;

/// <summary>Operator requests that continuous single-feed scanning stop.</summary>
public sealed record StopContinuous() : BatchEvent("STOP_CONTINUOUS");
