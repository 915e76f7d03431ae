using Avalonia.Controls;
using SpellBookCapture.App.Services;
using SpellBookCapture.App.ViewModels;

namespace SpellBookCapture.App.Views;

public partial class ContinuousCaptureView : Window
{
    /// <summary>
    /// Builds the window from its XAML; bindings resolve against ContinuousCaptureViewModel.
    /// </summary>
    public ContinuousCaptureView()
    {
        InitializeComponent();
        FilterBar.ItemsPanel = CaptureLayout.CreateFilterItemsPanel();
        FilterBar.ItemTemplate = CaptureLayout.CreateFilterButtonTemplate();
    }

    /// <summary>
    /// The window hands its own dispatcher, save dialog and shell functions to the view model it
    /// creates over the composition root's services.
    /// </summary>
    public ContinuousCaptureView(CaptureServices services) : this()
    {
        var viewModel = new ContinuousCaptureViewModel(services, new AvaloniaUiDispatcher(), new StorageProviderSaveTarget(this), new WindowShell(this));
        DataContext = viewModel;
        Closed += (_, _) => viewModel.Dispose();
    }
}
