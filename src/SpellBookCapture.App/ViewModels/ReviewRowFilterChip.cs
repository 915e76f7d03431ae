/*
 * Describes one review filter chip: its key, visible label, matching row count and whether it is
 * the selected filter. Set and rarity keys are built by adding a value to a shared prefix.
 */
using System;

namespace SpellBookCapture.App.ViewModels;

public sealed record ReviewRowFilterChip(
    string Key,
    string Label,
    int Count,
    bool IsActive)
{
    public const string AllKey = "all";
    public const string NonfoilKey = "finish:nonfoil";
    public const string FoilKey = "finish:foil";
    public const string ReviewKey = "review";
    public const string AllSetsKey = "set:all";
    public const string SetPrefix = "set:";
    public const string RarityPrefix = "rarity:";
    public const string CommonKey = RarityPrefix + "common";
    public const string UncommonKey = RarityPrefix + "uncommon";
    public const string RareKey = RarityPrefix + "rare";
    public const string MythicKey = RarityPrefix + "mythic";

    /// <summary>
    /// For example, Label "Foil" with Count 12 shows "Foil 12 *" when active and "Foil 12" when
    /// not.
    /// </summary>
    public string DisplayLabel => IsActive ? $"{Label} {Count} *" : $"{Label} {Count}";

    /// <summary>
    /// The active check ignores case, so an activeKey of "FINISH:FOIL" still marks the FoilKey chip
    /// as active.
    /// </summary>
    public static ReviewRowFilterChip Create(string key, string label, int count, string activeKey)
        => new(key, label, count, string.Equals(key, activeKey, StringComparison.OrdinalIgnoreCase));
}
