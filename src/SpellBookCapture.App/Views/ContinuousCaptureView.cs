/*
 * Nested helpers let the capture window's services reach Avalonia without depending on it
 * directly. They marshal actions onto the UI thread, save CSV text through a save-file picker,
 * pick folders, copy to the clipboard, and open paths with the shell. A layout helper builds
 * brushes and the filter-chip panel and button templates used by the window's controls.
 */
using System.ComponentModel;
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using SpellBookCapture.App.Services;
using SpellBookCapture.Core;

namespace SpellBookCapture.App.Views;

public partial class ContinuousCaptureView : Window
{
    /// <summary>
    /// Callers off the UI thread get a task that completes when the queued action has run on it.
    /// </summary>
    private class AvaloniaUiDispatcher : IUiDispatcher {
        public Task InvokeAsync(Action action) {
            if (!Dispatcher.UIThread.CheckAccess())
            {
                // Convert Avalonia DispatcherOperation to Task to match interface
                var operation = Dispatcher.UIThread.InvokeAsync(action);
                // DispatcherOperation implementations expose the completion as Task via GetTask()
                return operation.GetTask();
            }
            // On the UI thread the action runs immediately, so an exception is thrown
            // synchronously from InvokeAsync instead of faulting the returned task.
            return RunInline(action);
        }
        static Task RunInline(Action action) { action(); return Task.CompletedTask; }
    }
    /// <summary>
    /// Holds the owner window because its StorageProvider supplies the save-file picker.
    /// </summary>
    private class StorageProviderSaveTarget : ICsvSaveTarget {
        Window _owner;
        public StorageProviderSaveTarget(Window owner) => _owner = owner;
        public async Task<string?> SaveAsync(string suggestedFileName, string content) {
            var storageProvider = _owner.StorageProvider;
            var options = new FilePickerSaveOptions
            {
                Title = "Export raw scan CSV",
                SuggestedFileName = suggestedFileName,
                DefaultExtension = "csv",
                FileTypeChoices = new[]
                {
                    new FilePickerFileType("CSV")
                    {
                        Patterns = new[] { "*.csv" },
                        MimeTypes = new[] { "text/csv" },
                    },
                }
            };

            var file = await storageProvider.SaveFilePickerAsync(options);
            // A cancelled picker yields null and nothing is written.
            if (file is null) return null;
            // The writer is declared after the stream, so it is disposed first and flushes its
            // buffered text before the stream closes.
            await using var stream = await file.OpenWriteAsync();
            await using var writer = new StreamWriter(stream);
            await writer.WriteAsync(content);
            // The local path of the chosen file is returned so the caller can report or reuse it.
            return file.Path.LocalPath;
        }
    }
    private sealed class WindowShell(Window owner) : IWindowShell {
        public async Task<string?> PickFolderAsync(string title) {
            var folders = await owner.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = title });
            // Only the first selected folder is used, and a cancelled or empty selection gives
            // null.
            return folders.Count > 0 ? folders[0].Path.LocalPath : null;
        }
        /// <summary>
        /// When the window has no clipboard, this completes without copying anything.
        /// </summary>
        public Task CopyTextAsync(string text) => owner.Clipboard?.SetTextAsync(text) ?? Task.CompletedTask;
        public void Open(string target) {
            // Shell execution lets the target be a file, folder or URL opened by its default
            // handler; only Win32Exception is caught and logged, so other exceptions propagate to
            // the caller.
            try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); }
            catch (Win32Exception ex) { CaptureLog.Error("Could not open " + target, ex); }
        }
    }
    private static partial class CaptureLayout {
        /// <summary>
        /// Colours are written as 0xAARRGGBB with full alpha, and each call returns a new brush
        /// instance.
        /// </summary>
        public static IBrush CreateWhiteBrush() => new SolidColorBrush { Color = Color.FromUInt32(0xffffffff) };
        public static IBrush CreatePaleGrayBrush() => new SolidColorBrush { Color = Color.FromUInt32(0xfff3f5f9) };
        public static IBrush CreateNearBlackBrush() => new SolidColorBrush { Color = Color.FromUInt32(0xff161a20) };
        public static IBrush CreateSlateBrush() => new SolidColorBrush { Color = Color.FromUInt32(0xff5b6270) };
        public static IBrush CreateDarkSlateBrush() => new SolidColorBrush { Color = Color.FromUInt32(0xff20242b) };
        public static IBrush CreateCharcoalBrush() => new SolidColorBrush { Color = Color.FromUInt32(0xff272c34) };
        public static IBrush CreatePaleGrayAltBrush() => new SolidColorBrush { Color = Color.FromUInt32(0xfff3f5f8) };
        public static IBrush CreateMutedGrayBrush() => new SolidColorBrush { Color = Color.FromUInt32(0xff9aa3b2) };

        /// <summary>
        /// A WrapPanel lets filter chips flow onto further rows when the width runs out.
        /// </summary>
        public static ITemplate<Panel?> CreateFilterItemsPanel() => new FuncTemplate<Panel?>(() => new WrapPanel());

        /// <summary>
        /// The item parameter is ignored; each button gets its data through bindings on its
        /// DataContext, which is the chip item.
        /// </summary>
        public static IDataTemplate CreateFilterButtonTemplate() => new FuncDataTemplate<object>((_, _) =>
        {
            var button = new Button
            {
                FontSize = 11,
                Padding = new Thickness(9, 3, 9, 3),
                Margin = new Thickness(0, 0, 6, 6),
            };
            button.Bind(ContentControl.ContentProperty, new Binding("DisplayLabel"));
            // The command lives on the enclosing ItemsControl's DataContext, not on the chip, so
            // the binding searches up to that ancestor.
            button.Bind(Button.CommandProperty, new Binding("DataContext.FilterCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) },
            });
            // The button shows the chip's DisplayLabel and sends its Key as the command parameter.
            button.Bind(Button.CommandParameterProperty, new Binding("Key"));
            return button;
        });
    }
}
