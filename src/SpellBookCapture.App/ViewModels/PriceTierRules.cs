/*
 * Sorts prices into five tiers by fixed thresholds, marks the top three as highlighted, and
 * supplies help text for each tier. PriceTierBrushes turns a tier into a foreground brush, a
 * background brush and a font size through Avalonia value converters for bindings. Every brush is
 * created once in static fields and shared by all conversions.
 */
using System;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace SpellBookCapture.App.ViewModels;

// Maps a price onto its tier:
// under $1 bulk, $1-$5 low, $5-$20 nice, $20-$50 great, $50+ chase.
public static class PriceTierRules
{
    /// <summary>
    /// Each bound is exclusive at the top, so a tier includes its lower edge: 4.99 gives Low, 5
    /// gives Nice, 50 gives Chase. Zero and negative prices fall into Bulk.
    /// </summary>
    public static PriceTier From(double price) => price switch
    {
        < 1 => PriceTier.Bulk,
        < 5 => PriceTier.Low,
        < 20 => PriceTier.Nice,
        < 50 => PriceTier.Great,
        _ => PriceTier.Chase
    };

    // The desktop UI only highlights the valuable tiers.
    public static bool IsHighlighted(PriceTier tier) => tier is
        PriceTier.Nice or PriceTier.Great or PriceTier.Chase;

    /// <summary>
    /// The default arm covers Chase and also any value outside the defined tiers.
    /// </summary>
    public static string Help(PriceTier tier) => tier switch
    {
        PriceTier.Bulk => "Bulk (under $1)",
        PriceTier.Low => "Low value ($1 to $5)",
        PriceTier.Nice => "Nice pull ($5 to $20)",
        PriceTier.Great => "Great pull ($20 to $50)",
        _ => "Chase card ($50+)"
    };
}

public static class PriceTierBrushes
{
    private static readonly IBrush Transparent = Brushes.Transparent;
    private static readonly IBrush BulkText = new SolidColorBrush(Color.FromRgb(0x64, 0x74, 0x8B));
    private static readonly IBrush LowText = new SolidColorBrush(Color.FromRgb(0x25, 0x63, 0xEB));
    private static readonly IBrush NiceText = new SolidColorBrush(Color.FromRgb(0x22, 0xC5, 0x5E));
    private static readonly IBrush GreatText = new SolidColorBrush(Color.FromRgb(0xF5, 0x9E, 0x0B));
    private static readonly IBrush ChaseText = new SolidColorBrush(Color.FromRgb(0xC0, 0x84, 0xFC));
    private static readonly IBrush NiceBg = new SolidColorBrush(Color.FromArgb(0x2A, 0x22, 0xC5, 0x5E));
    private static readonly IBrush GreatBg = new SolidColorBrush(Color.FromArgb(0x2A, 0xF5, 0x9E, 0x0B));
    private static readonly IBrush ChaseBg = new SolidColorBrush(Color.FromArgb(0x2A, 0xC0, 0x84, 0xFC));

    /// <summary>
    /// Values not matched by a named arm fall back to the Bulk text brush.
    /// </summary>
    public static readonly IValueConverter TierToForeground = new FuncValueConverter<PriceTier, IBrush>(tier => tier switch
    {
        PriceTier.Bulk => BulkText,
        PriceTier.Low => LowText,
        PriceTier.Nice => NiceText,
        PriceTier.Great => GreatText,
        PriceTier.Chase => ChaseText,
        _ => BulkText
    });

    /// <summary>
    /// Only Nice, Great and Chase get a tinted background, the same tiers IsHighlighted accepts;
    /// all others stay transparent.
    /// </summary>
    public static readonly IValueConverter TierToBackground = new FuncValueConverter<PriceTier, IBrush>(tier => tier switch
    {
        PriceTier.Nice => NiceBg,
        PriceTier.Great => GreatBg,
        PriceTier.Chase => ChaseBg,
        _ => Transparent
    });

    public static readonly IValueConverter TierToFontSize = new PriceTierFontSizeConverter();

    /// <summary>
    /// Highlighted tiers get 17 and everything else gets 13, including null or non-tier input.
    /// ConvertBack throws, so the converter works only for one-way bindings.
    /// </summary>
    private sealed class PriceTierFontSizeConverter : IValueConverter
    {
        public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
            => value is PriceTier tier && PriceTierRules.IsHighlighted(tier) ? 17d : 13d;

        public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
            => throw new NotSupportedException();
    }
}
