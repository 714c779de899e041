/*
 * Starts the SQL recovery tool as an Avalonia desktop app. Main builds SqlApp, which loads its
 * XAML, applies the white-label branding, and only then creates the view model and window.
 * SqlTool.DemoRows is shared by the demo texts and the trial counter, so the stated limit and the
 * enforced one move together. A single existing file path on the command line is opened once the
 * window has opened.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using BriroNor.Core.Licensing;
using BriroNor.Tools.SqlRecovery.Views;
using BriroNor.UI;
using BriroNor.Tools.SqlRecovery.ViewModels;
using System;
using System.IO;

namespace BriroNor.Tools.SqlRecovery;

/// <summary>The SQL Server database recovery tool: restores tables from a damaged .mdf.</summary>
internal static class Program
{
    /// <summary>
    /// The returned int is the exit code from the desktop lifetime.
    /// </summary>
    [STAThread]
    public static int Main(string[] args) =>
        AppBuilder.Configure<SqlApp>().UsePlatformDetect().LogToTrace().StartWithClassicDesktopLifetime(args);
}

/// <summary>
/// Both demo strings interpolate DemoRows, so changing it updates the user-facing text too.
/// </summary>
internal static class SqlTool
{
    /// <summary>Rows per table that the demo saves.</summary>
    public const int DemoRows = 25;

    /// <summary>The tool's identity for the shell.</summary>
    public static ToolInfo Info { get; } = new()
    {
        Id = "sql",
        Name = "SQL Database Recovery",
        Description = "Recovers tables from damaged or unreadable SQL Server data files (.mdf), SQL Server " +
            "2005 to 2022, without SQL Server: every sound page is read, damaged pages are skipped. Saves " +
            "a SQL script to rebuild the tables, or CSV files. The .mdf file is only read, never changed.",
        DemoDescription = $"The demo saves the first {SqlTool.DemoRows} rows of each table so you can check " +
            "them. The full version saves every row.",
        DemoShort = $"Each saves {SqlTool.DemoRows} rows per table.",
    };
}

public class SqlApp : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        Branding brand = Branding.Load(SqlTool.Info);
        BrandTheme.Apply(this, brand);   // the white-label colours and name, before any window

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Args may be null, and the empty array keeps the length check below from failing.
            string[] args = desktop.Args ?? Array.Empty<string>();
            SqlRecoveryViewModel vm = new(brand, new TrialCounter(SqlTool.Info, SqlTool.DemoRows));
            SqlRecoveryWindow window = new() { DataContext = vm };

            // Started with a file: open it once the window is up.
            if (args.Length == 1 && File.Exists(args[0]))
                window.Opened += async (_, _) => await vm.OpenFileAsync(args[0]);

            // The Opened handler is attached before the window is handed over for showing, so an
            // early Opened event is not missed.
            ToolStartup.ShowWithSplash(desktop, brand, window);
        }
        // With a non-desktop lifetime, only this call runs and no window is created.
        base.OnFrameworkInitializationCompleted();
    }
}
