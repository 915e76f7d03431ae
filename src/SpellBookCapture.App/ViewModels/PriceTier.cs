namespace SpellBookCapture.App.ViewModels;

/// <summary>Price bands, cheapest first; PriceTierRules maps a price onto one.</summary>
public enum PriceTier
{
    Bulk,
    Low,
    Nice,
    Great,
    Chase
}
