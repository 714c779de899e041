/*
 * Shows a plain splash window with the product name. It then posts work that makes the tool's
 * window the desktop lifetime's main window, shows it and closes the splash.
 */
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace BriroNor.UI;

public static class ToolStartup
{
    /// <summary>Shows a small splash with the product name, then the tool's window as the main window.</summary>
    public static void ShowWithSplash(IClassicDesktopStyleApplicationLifetime desktop, Branding brand, Window window)
    {
        var splash = new Window
        {
            Title = brand.FullProductName,
            Width = 420,
            Height = 160,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            Content = new TextBlock
            {
                Text = brand.FullProductName,
                FontSize = 20,
                FontWeight = FontWeight.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
        splash.Show();

        window.Title = brand.FullProductName;
        // Background priority lets the splash render before the main window is shown. The main
        // window is assigned and shown before the splash closes, so a window stays open
        // throughout.
        Dispatcher.UIThread.Post(() =>
        {
            desktop.MainWindow = window;
            window.Show();
            splash.Close();
        }, DispatcherPriority.Background);
    }
}
