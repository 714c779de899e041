/*
 * Builds the buy-full-version dialog in code from the owner window's ToolShellViewModel: the
 * product name, the tool description, the demo terms with the free-saves count, and a licence-key
 * box. Activate sends the trimmed key with the tool's id to LicenseServer.Activate and shows
 * whatever text comes back under the box; nothing here changes the TrialCounter. The dialog is
 * modal to its owner, and the returned task completes when it closes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using BriroNor.Core.Licensing;
using BriroNor.UI.ViewModels;

namespace BriroNor.UI.Views;

/// <summary>The licence dialog: what the full version does, the demo's terms, and a licence key to activate.</summary>
public static class LicenseDialog
{
    public static async Task ShowAsync(Window owner, WindowIcon? icon)
    {
        // Without a ToolShellViewModel as the owner's data context there is no brand or trial to
        // show, so no dialog opens.
        if (owner.DataContext is not ToolShellViewModel shell) return;
        var tool = shell.Brand.Tool;

        var key = new TextBox { PlaceholderText = "Licence key" };
        // Hidden until the first Activate click, then reused for each later answer.
        var answer = new TextBlock { TextWrapping = TextWrapping.Wrap, IsVisible = false };
        var activate = new Button { Classes = { "primary" }, Content = "Activate" };
        activate.Click += (_, _) =>
        {
            // A null or whitespace-only key becomes empty and gets a prompt instead of a server
            // call.
            string text = key.Text?.Trim() ?? "";
            answer.Text = text.Length == 0 ? "Enter a licence key." : LicenseServer.Activate(tool.Id, text);
            answer.IsVisible = true;
        };
        var close = new Button { Classes = { "secondary" }, Content = "Close" };

        var dialog = new Window
        {
            Title = "Buy full version",
            Icon = icon,
            Width = 540,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new StackPanel
            {
                Margin = new Thickness(28),
                Spacing = 12,
                Children =
                {
                    new TextBlock { Classes = { "h2" }, Text = shell.Brand.FullProductName },
                    new TextBlock { Text = tool.Description, TextWrapping = TextWrapping.Wrap },
                    new TextBlock
                    {
                        Classes = { "muted" },
                        Text = $"{tool.DemoDescription} {shell.Licensing.FreeSavesText}",
                        TextWrapping = TextWrapping.Wrap,
                    },
                    new TextBlock { Text = "Licence key", FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 6, 0, 0) },
                    key,
                    answer,
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Spacing = 10,
                        Children = { activate, close },
                    },
                }
            },
        };
        // Close is wired only after the window exists, because the handler needs the dialog
        // reference.
        close.Click += (_, _) => dialog.Close();
        await dialog.ShowDialog(owner);
    }
}
