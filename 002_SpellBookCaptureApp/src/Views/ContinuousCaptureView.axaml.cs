using Avalonia.Controls;

namespace SpellBookCapture.App.Views;

public partial class ContinuousCaptureView : Window
{
    /// <summary>
    /// Builds the window from its XAML; bindings resolve against ContinuousCaptureViewModel.
    /// </summary>
    public ContinuousCaptureView()
    {
        InitializeComponent();
    }
}
