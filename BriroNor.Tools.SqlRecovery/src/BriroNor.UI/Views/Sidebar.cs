/*
 * Builds the wizard's left column in code and expects a ToolShellViewModel as its DataContext. It
 * shows the product name on top, the demo block at the bottom and the step list in the rest.
 * Everything shown comes through bindings, so HighlightStep and TrialCounter's change
 * notifications update the column without touching this control.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;
using BriroNor.UI.ViewModels;

namespace BriroNor.UI.Views;

/// <summary>The left column: the product name, the wizard's steps with the current one marked, and the demo terms.</summary>
public sealed class Sidebar : Border
{
    /// <summary>
    /// Maps ShellStep.IsCurrent to bold for the current step and normal for the others; one
    /// instance serves every item's text block.
    /// </summary>
    private static readonly IValueConverter Weight =
        new FuncValueConverter<bool, FontWeight>(current => current ? FontWeight.Bold : FontWeight.Normal);

    public Sidebar()
    {
        Background = Brushes.White;
        // An ARGB value with full alpha; only the right edge gets a one-pixel border, separating
        // the column from the content beside it.
        BorderBrush = new SolidColorBrush(0xFFE4E7EC);
        BorderThickness = new Thickness(0, 0, 1, 0);
        Padding = new Thickness(24, 32, 20, 24);
        // A DockPanel gives its last child the space left over, so the step list has to stay after
        // the docked top and bottom children.
        Child = new DockPanel
        {
            Children =
            {
                new TextBlock
                {
                    // The title docks first at the top; the demo block below is visible only while
                    // Licensing.IsDemo is true, which TrialCounter always reports.
                    [DockPanel.DockProperty] = Dock.Top,
                    [!TextBlock.TextProperty] = new Binding("Brand.FullProductName"),
                    Classes = { "h2" },
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 28),
                },
                new StackPanel
                {
                    [DockPanel.DockProperty] = Dock.Bottom,
                    [!IsVisibleProperty] = new Binding("Licensing.IsDemo"),
                    Spacing = 4,
                    Children =
                    {
                        new TextBlock { Text = "Free demo", FontWeight = FontWeight.SemiBold },
                        new TextBlock
                        {
                            [!TextBlock.TextProperty] = new Binding("Licensing.FreeSavesText"),
                            Classes = { "muted" },
                            TextWrapping = TextWrapping.Wrap,
                        },
                        new TextBlock
                        {
                            [!TextBlock.TextProperty] = new Binding("Brand.Tool.DemoShort"),
                            Classes = { "muted" },
                            TextWrapping = TextWrapping.Wrap,
                        },
                    }
                },
                new ItemsControl
                {
                    [!ItemsControl.ItemsSourceProperty] = new Binding("Steps"),
                    ItemTemplate = new FuncDataTemplate<ShellStep>((_, _) => new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("Title"),
                        [!TextBlock.FontWeightProperty] = new Binding("IsCurrent") { Converter = Weight },
                        FontSize = 14.5,
                        Margin = new Thickness(0, 0, 0, 14),
                    }),
                },
            }
        };
    }
}
