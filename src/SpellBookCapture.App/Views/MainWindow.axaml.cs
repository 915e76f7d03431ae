/*
 * Builds the main window and lets its view model save CSV text through the window's native save
 * dialog. The constructor hands the view model a nested save target bound to this window. When
 * asked to save, the target shows the picker, writes the text to the chosen file, and returns that
 * file's local path.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using SpellBookCapture.App.Services;
using SpellBookCapture.App.ViewModels;

namespace SpellBookCapture.App.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        DataContext = new MainWindowViewModel(new StorageProviderSaveTarget(this));
    }

    private sealed class StorageProviderSaveTarget : ICsvSaveTarget
    {
        private readonly Window _owner;

        public StorageProviderSaveTarget(Window owner)
        {
            _owner = owner;
        }

        public async Task<string?> SaveAsync(string suggestedFileName, string content)
        {
            var provider = _owner.StorageProvider;
            var options = new FilePickerSaveOptions
            {
                Title = "Export raw scan CSV",
                SuggestedFileName = suggestedFileName,
                DefaultExtension = "csv",
                FileTypeChoices = [new FilePickerFileType("CSV") { Patterns = ["*.csv"], MimeTypes = ["text/csv"] }]
            };

            var file = await provider.SaveFilePickerAsync(options);
            // A cancelled dialog gives null, which is passed back so the caller can tell nothing
            // was written.
            if (file is null)
                return null;

            await using var stream = await file.OpenWriteAsync();
            // Both are disposed in reverse order as the method ends, flushing the text before the
            // returned task completes.
            await using var writer = new StreamWriter(stream);
            await writer.WriteAsync(content);
            return file.Path.LocalPath;
        }
    }
}
