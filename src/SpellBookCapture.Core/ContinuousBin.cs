/*
 * Immutable prefixed serial counter; Next returns a copy with the serial incremented.
 */
namespace SpellBookCapture.Core;

public readonly record struct ContinuousBin(string Prefix, int Serial)
{
    public const int PadWidth = 4;
    /// <summary>
    /// Prefix "A" with serial 7 gives "A0007"; longer serials are not truncated.
    /// </summary>
    public string Label => Prefix + Serial.ToString().PadLeft(PadWidth, '0');
    public ContinuousBin Next() => this with { Serial = Serial + 1 };
    public override string ToString() => Label;
}
