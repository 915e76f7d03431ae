using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SpellBookCapture.App.Services;
using SpellBookCapture.Core;

namespace SpellBookCapture.App.ViewModels;

/// <summary>
/// The application model for Windows. One <see cref="ScanRowViewModel"/> per <i>confirmed</i> card,
/// in scan order. Scanning and identification are separate concerns that plug INTO this,
/// so the confirm → export path stays testable on its own.
/// </summary>
public partial class MainWindowViewModel : ViewModelBase
{
    private readonly ICsvSaveTarget? _saveTarget;

    public string Title => "SpellBook Capture (Windows) — scan → confirm → CSV";

    public ObservableCollection<ScanRowViewModel> Rows { get; } = new();

    [ObservableProperty] private string _statusMessage = "";

    /// <summary>
    /// Exporting an empty list is never offered.
    /// </summary>
    public bool CanExport => Rows.Count > 0;

    /// <summary>Design-time / preview convenience (seeds demo rows, no save target).</summary>
    public MainWindowViewModel() : this(null, seedDemoRows: true) { }

    public MainWindowViewModel(ICsvSaveTarget? saveTarget, bool seedDemoRows = false)
    {
        _saveTarget = saveTarget;
        // Seeding runs before the CollectionChanged handler is attached, so the demo rows raise no
        // CanExport notifications. UpdateStatus below still counts them.
        if (seedDemoRows)
        {
            SeedDemoRows();
        }
        Rows.CollectionChanged += (_, _) =>
        {
            UpdateStatus();
            OnPropertyChanged(nameof(CanExport));
            ExportCsvCommand.NotifyCanExecuteChanged();
        };
        UpdateStatus();
    }

    /// <summary>Append a confirmed card. The single seam the scan/identify pipeline uses.</summary>
    public void AddConfirmedCard(RawScanCard card)
    {
        // Order is Rows.Count + 1, which stays in scan order only while rows are appended and
        // never removed.
        Rows.Add(new ScanRowViewModel(Rows.Count + 1, card));
        UpdateStatus();
    }

    /// <summary>
    /// Export through the shared deterministic writer, after the native save dialog.
    /// A cancelled dialog returns null and the export is a no-op.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanExport))]
    private async Task ExportCsvAsync()
    {
        // The CSV and file name are built even when no save target exists. The status below
        // reports that case instead of saving.
        var csv = RawScanCsvExport.Generate(Rows.Select(r => r.Card).ToList(), "en");
        // The suggested name uses the local date formatted yyyy-MM-dd.
        var filename = RawScanCsvExport.SuggestedFilename(DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        if (_saveTarget is null)
        {
            StatusMessage = "No save target wired (design-time).";
            return;
        }
        var savedTo = await _saveTarget.SaveAsync(filename, csv);
        // A null path from SaveAsync means the dialog was cancelled.
        StatusMessage = savedTo is null
            ? "Export cancelled."
            : $"Exported {Rows.Count} card(s) to {savedTo}";
    }

    private void UpdateStatus()
    {
        StatusMessage = Rows.Count == 0
            ? "No cards yet. Scanned + confirmed cards appear here in scan order."
            : $"{Rows.Count} card(s) ready to export.";
    }

    private void SeedDemoRows()
    {
        AddConfirmedCard(new RawScanCard("sf-fungus", "Fungus Sliver", "TSP", "195", ScanFinish.Foil, "NM", 3.50, ScanStatus.Confirmed));
        AddConfirmedCard(new RawScanCard("sf-fresh", "Fresh Meat", "C14", "197", ScanFinish.Foil, "NM", 0.25, ScanStatus.Confirmed));
        // The same card with a different finish and condition is kept as a separate row.
        AddConfirmedCard(new RawScanCard("sf-fresh", "Fresh Meat", "C14", "197", ScanFinish.Nonfoil, "LP", null, ScanStatus.Confirmed));
        AddConfirmedCard(new RawScanCard("sf-common", "For the Common Good", "BLB", "172", ScanFinish.Foil, "NM", 0.10, ScanStatus.Confirmed));
    }
}
