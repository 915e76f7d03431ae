/*
 * Builds two item templates in code: a text block bound to each item's Label, and a row that shows
 * a markup item's title, source and id next to a Pick button. Each builder returns a new control
 * tree whose bindings resolve against the item placed in it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace SpellBookCapture.App.Views;

public partial class ContinuousCaptureView : Window
{
    private static Control BuildLabelTemplate()
    {
        var label = new TextBlock();
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        return label;
    }

    private static Control BuildMarkupItemTemplate()
    {
        // The star column takes the remaining width, so the Pick button in the Auto column stays
        // at the right edge.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 8,
            Margin = new Thickness(0, 2, 0, 2)
        };

        var details = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6
        };
        Grid.SetColumn(details, 0);
        grid.Children.Add(details);

        var title = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        details.Children.Add(title);

        var sourceRun = new Run();
        sourceRun.Bind(Run.TextProperty, new Binding("Source"));
        var idRun = new Run();
        idRun.Bind(Run.TextProperty, new Binding("Id"));

        var info = new TextBlock
        {
            Opacity = 0.65,
            Inlines = new InlineCollection()
        };
        info.Inlines.Add(sourceRun);
        // With the " " inline and the " #" run, Source "PHB" and Id 12 display as "PHB  #12", with
        // two spaces.
        info.Inlines.Add(" ");
        info.Inlines.Add(new Run { Text = " #" });
        info.Inlines.Add(idRun);
        details.Children.Add(info);

        var pickButton = new Button
        {
            Content = "Pick",
            Padding = new Thickness(8, 2, 8, 2)
        };
        Grid.SetColumn(pickButton, 1);
        // The item's own data context is the item, so the command is read from the nearest
        // ItemsControl's data context instead.
        pickButton.Bind(Button.CommandProperty, new Binding("DataContext.PickMarkupCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl)
            }
        });
        // A path-less binding passes the whole item as the command parameter.
        pickButton.Bind(Button.CommandParameterProperty, new Binding());
        grid.Children.Add(pickButton);

        return grid;
    }
}
