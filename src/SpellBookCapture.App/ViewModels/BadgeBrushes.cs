using Avalonia.Data.Converters;
using Avalonia.Media;

namespace SpellBookCapture.App.ViewModels;

/// <summary>
/// Shared brushes for entry badges.
/// Amber tint when the entry needs review, green tint otherwise.
/// </summary>
public static class BadgeBrushes
{
    /// <summary>
    /// Alpha 0x33 is about 20% opacity, so the badge shows as a faint tint over whatever background
    /// lies beneath.
    /// </summary>
    private static readonly IBrush NeedsReview = new SolidColorBrush(Color.FromArgb(0x33, 0xFB, 0xBF, 0x24));
    private static readonly IBrush Clean = new SolidColorBrush(Color.FromArgb(0x33, 0x4A, 0xDE, 0x80));

    /// <summary>
    /// Both outcomes return the same shared brush instances, so bindings never allocate brushes.
    /// </summary>
    public static readonly IValueConverter NeedsReviewToBrush =
        new FuncValueConverter<bool, IBrush>(needsReview => needsReview ? NeedsReview : Clean);
}
