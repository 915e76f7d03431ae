/*
 * Presents one scanned card of a continuous session as a state and context pair, which Apply
 * replaces with the result of CardMachine.Transition. Most display strings, flags and both export
 * records are computed on each read from that pair. The best guess is the chosen candidate, or
 * else the first candidate, so name, set, price, token cue and export fields all follow it. The
 * session finish and condition are fixed at construction, and the finish is used only when the
 * guess carries none.
 */
using System.Globalization;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using SpellBookCapture.Core;

namespace SpellBookCapture.App.ViewModels;

/// <summary>
/// One scanned card in a continuous session. Holds the per-card state machine (a <see cref="CardState"/>
/// plus its <see cref="CardContext"/>) and the scanned image file.
/// Presentation only — all decisions route through <see cref="CardMachine"/>.
/// </summary>
public sealed partial class ContinuousScanRowViewModel : ViewModelBase
{
    public int Order { get; }
    private readonly string _binLabel;
    public string Bin => _binLabel;
    /// <summary>File name of the scanned image; <see cref="ImagePath"/> holds the full path.</summary>
    public string ScanFile { get; }
    public string ImagePath { get; }

    /// <summary>
    /// Fallback finish for CardFinish when there is no guess or the guess has no finish of its own.
    /// </summary>
    private readonly ScanFinish _sessionFinish;
    /// <summary>
    /// Passed unchanged into both export records; no other member here reads it.
    /// </summary>
    private readonly string _condition;

    /// <summary>
    /// The generated properties notify only for State and Context themselves, so Apply raises the
    /// notifications for the values computed from them.
    /// </summary>
    [ObservableProperty] private CardState _state;
    [ObservableProperty] private CardContext _context;
    [ObservableProperty] private bool _isImported;

    public ContinuousScanRowViewModel(
        int order,
        string binLabel,
        string scanFilePath,
        CardTransition initial,
        ScanFinish sessionFinish,
        string condition)
    {
        Order = order;
        _binLabel = binLabel;
        // Keeps only the file name for display, while ImagePath keeps the full path as given.
        ScanFile = Path.GetFileName(scanFilePath);
        ImagePath = scanFilePath;
        _sessionFinish = sessionFinish;
        _condition = condition;
        _state = initial.State;
        _context = initial.Context;
    }

    /// <summary>Route an event through <see cref="CardMachine"/>, updating state + context.</summary>
    public CardState Apply(CardEvent @event)
    {
        // The transition returns both the new state and the new context, and both are stored so
        // they stay consistent with each other.
        var transition = CardMachine.Transition(State, Context, @event);
        State = transition.State;
        Context = transition.Context;
        // These properties are computed from State and Context, so without these calls a bound
        // view would keep showing stale values after a transition.
        OnPropertyChanged(nameof(Name));
        OnPropertyChanged(nameof(SetCode));
        OnPropertyChanged(nameof(CollectorNumber));
        OnPropertyChanged(nameof(Rarity));
        OnPropertyChanged(nameof(Finish));
        OnPropertyChanged(nameof(EffectivePriceUsd));
        OnPropertyChanged(nameof(HasPrice));
        OnPropertyChanged(nameof(PriceLabel));
        OnPropertyChanged(nameof(PriceTier));
        OnPropertyChanged(nameof(PriceTierHelp));
        OnPropertyChanged(nameof(PhysicalTokenCue));
        OnPropertyChanged(nameof(HasPhysicalTokenCue));
        OnPropertyChanged(nameof(Confidence));
        OnPropertyChanged(nameof(NeedsReview));
        OnPropertyChanged(nameof(IsRecognized));
        OnPropertyChanged(nameof(CanReview));
        OnPropertyChanged(nameof(CanChangeMatch));
        OnPropertyChanged(nameof(Status));
        return transition.State;
    }

    /// <summary>
    /// Chosen wins over the candidate list. With no choice and candidates [X, Y], X is used. With
    /// neither, null drives the "(unrecognized)" and empty-string fallbacks.
    /// </summary>
    private Candidate? BestGuess => Context.Chosen ?? (Context.Candidates.Count > 0 ? Context.Candidates[0] : null);

    public string Name => BestGuess?.Name ?? "(unrecognized)";
    public string SetCode => BestGuess?.SetCode?.ToUpperInvariant() ?? "";
    public string CollectorNumber => BestGuess?.CollectorNumber ?? "";
    public string Rarity => NormalizeRarity(BestGuess?.Rarity);
    public ScanFinish CardFinish => BestGuess?.Finish ?? _sessionFinish;
    public string Finish => RawScanCsvExport.FinishValue(CardFinish);
    public double? EffectivePriceUsd => BestGuess?.EffectivePriceUsd;
    public string PriceLabel => EffectivePriceUsd is { } p ? Money(p) : "";
    public bool HasPrice => EffectivePriceUsd is not null;
    /// <summary>
    /// A missing price is tiered as 0. PriceTierHelp stays empty in that case, so the tier is not
    /// explained for an unpriced card.
    /// </summary>
    public PriceTier PriceTier => PriceTierRules.From(EffectivePriceUsd ?? 0);
    public string PriceTierHelp => EffectivePriceUsd is not null ? PriceTierRules.Help(PriceTier) : "";
    public bool HasPhysicalTokenCue => PhysicalTokenCue.Length > 0;
    public string PhysicalTokenCue
    {
        get
        {
            var candidate = BestGuess;
            var token = candidate?.PhysicalToken;
            if (candidate is null || token is null)
            {
                return "";
            }

            // An exact face match needs the same collector number (case-sensitive) and the same
            // set code (case-insensitive). Failing that, the face is matched by name alone,
            // ignoring case.
            var face = token.Faces.FirstOrDefault(face =>
                string.Equals(face.CollectorNumber, candidate.CollectorNumber, StringComparison.Ordinal) &&
                string.Equals(face.SetCode, candidate.SetCode, StringComparison.OrdinalIgnoreCase))
                ?? token.Faces.FirstOrDefault(face => string.Equals(face.Name, candidate.Name, StringComparison.OrdinalIgnoreCase));
            // Faces "A" at 1.0 and "B" unpriced, with the guess matching A, give "A side $1.00".
            // With no priced matched face, the token's best price is used instead, and failing
            // that a plain phrase.
            var sideValue = face?.PriceUsd is { } exact ? $"{face.Name} side {Money(exact)}"
                : token.BestPriceUsd is { } best ? $"best side {Money(best)}" : "side values available";
            // Lists every face in order, adding a price only where one exists. The example above
            // gives "A $1.00 // B".
            var sideValues = string.Join(" // ", token.Faces.Select(face =>
                face.PriceUsd is { } price ? $"{face.Name} {Money(price)}" : face.Name));
            return $"Double-sided token · {sideValue} · {sideValues}";
        }
    }

    /// <summary>
    /// Any state not listed here shows as an empty label.
    /// </summary>
    public string Confidence => State switch
    {
        CardState.AutoConfirmed => "Auto",
        CardState.Confirmed => "Confirmed",
        CardState.Reviewed => "Reviewed",
        CardState.NeedsReview => "Review",
        CardState.Unresolved => "No match",
        CardState.MultiFeed => "Two cards",
        CardState.Skipped => "Skipped",
        CardState.Prepping or CardState.Recognizing => "Scanning…",
        _ => "",
    };

    /// <summary>
    /// Cards still scanning count as needing review, as do Unresolved and MultiFeed cards.
    /// </summary>
    public bool NeedsReview => State is CardState.Prepping or CardState.Recognizing or CardState.NeedsReview or CardState.Unresolved or CardState.MultiFeed;
    public bool IsRecognized => BestGuess is not null;
    public bool CanReview => State is CardState.NeedsReview or CardState.Unresolved or CardState.MultiFeed;
    /// <summary>
    /// A match can be changed only once a guess exists and the card is neither mid-scan nor
    /// skipped.
    /// </summary>
    public bool CanChangeMatch => IsRecognized && State is not (CardState.Prepping or CardState.Recognizing or CardState.Skipped);

    /// <summary>
    /// Unresolved is not listed, so it falls to the default and maps to Skipped, like Skipped
    /// itself.
    /// </summary>
    public static ScanStatus StatusFor(CardState state) => state switch
    {
        CardState.AutoConfirmed => ScanStatus.AutoPlaced,
        CardState.Confirmed or CardState.Reviewed => ScanStatus.Confirmed,
        CardState.Prepping or CardState.Recognizing or CardState.NeedsReview or CardState.MultiFeed => ScanStatus.NeedsCorrection,
        _ => ScanStatus.Skipped,
    };

    public ScanStatus Status => StatusFor(State);

    /// <summary>
    /// Always uses the invariant culture with two decimals, so 3.5 becomes "$3.50" whatever the
    /// machine locale.
    /// </summary>
    private static string Money(double value) => value.ToString("$0.00", CultureInfo.InvariantCulture);

    /// <summary>
    /// Trims and lowercases the input first. Only the four listed rarities pass through; null or
    /// any other value yields "".
    /// </summary>
    private static string NormalizeRarity(string? raw) => raw?.Trim().ToLowerInvariant() switch
    {
        "common" => "common",
        "uncommon" => "uncommon",
        "rare" => "rare",
        "mythic" => "mythic",
        _ => "",
    };

    /// <summary>Shared raw export model. Scry ID and name both ride; finish falls back to the session's.</summary>
    public RawScanCard Card
    {
        get
        {
            // With no guess, the text fields export as empty strings and Price as null, while
            // Finish, Condition and Status are still filled.
            var g = BestGuess;
            return new RawScanCard(
                ScryfallId: g?.ScryfallId ?? "",
                Name: g?.Name ?? "",
                SetCode: g?.SetCode ?? "",
                CollectorNumber: g?.CollectorNumber ?? "",
                Finish: CardFinish,
                Condition: _condition,
                Price: g?.EffectivePriceUsd,
                Status: Status);
        }
    }

    /// <summary>Companion import model.</summary>
    public ManaboxExportCard ManaboxCard
    {
        get
        {
            // Uses the same best guess and finish fallback as Card, but carries no price or
            // status.
            var g = BestGuess;
            return new ManaboxExportCard(
                ScryfallId: g?.ScryfallId ?? "",
                Name: g?.Name ?? "",
                SetCode: g?.SetCode ?? "",
                CollectorNumber: g?.CollectorNumber ?? "",
                Foil: CardFinish,
                Condition: _condition);
        }
    }
}
