/*
 * Builds the recovery window's whole interface in code and connects it to a SqlRecoveryViewModel
 * assigned as DataContext. The constructor creates six step panels that all sit in the same grid
 * cell next to a Sidebar; each panel's IsVisible is bound to its own view-model flag, so the view
 * model decides which step is showing. Almost everything else is a binding to view-model
 * properties and commands. The click and drag-and-drop handlers here only do what needs the window
 * itself: file and folder pickers, the license dialog and writing the report file. When the window
 * closes, it disposes the DataContext if it is disposable.
 */
using System;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using BriroNor.Core.Logging;
using BriroNor.UI.Services;
using BriroNor.UI.Views;
using BriroNor.Tools.SqlRecovery.ViewModels;

namespace BriroNor.Tools.SqlRecovery.Views;

public partial class SqlRecoveryWindow : Window
{
    /// <summary>
    /// Shared immutable brushes for the drop zone border and the error banner; they are fixed
    /// values, not theme resources, so they stay the same when the theme changes.
    /// </summary>
    private static readonly IBrush DropZoneBorderBrush = new ImmutableSolidColorBrush(0xFFCDD5DF);
    private static readonly IBrush ErrorBackgroundBrush = new ImmutableSolidColorBrush(0xFFFEF3F2);
    private static readonly IBrush ErrorForegroundBrush = new ImmutableSolidColorBrush(0xFFB42318);

    /// <summary>
    /// Created by BuildPickStep during construction and read in OnOpened to attach the drag
    /// handlers; it stays null only if that build step has not run.
    /// </summary>
    private Border? DropZone;

    public SqlRecoveryWindow()
    {
        // The whole visual tree is built before the window is shown, so DropZone is already set
        // when OnOpened runs.
        BuildLayout();
        // Ties the view model's lifetime to the window: whatever is in DataContext when the window
        // closes is disposed, and a DataContext that is not IDisposable is left alone.
        Closed += (_, _) => (DataContext as IDisposable)?.Dispose();
    }

    /// <summary>
    /// Null whenever DataContext is not a SqlRecoveryViewModel, so every handler checks it before
    /// use and does nothing without one.
    /// </summary>
    private SqlRecoveryViewModel? Vm => DataContext as SqlRecoveryViewModel;

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        // Drag events are routed events, so they are added with AddHandler on the drop zone
        // itself. They only arrive because the zone sets DragDrop.AllowDrop to true in
        // BuildPickStep.
        if (DropZone is { } z)
        {
            z.AddHandler(DragDrop.DragOverEvent, OnDragOver);
            z.AddHandler(DragDrop.DropEvent, OnDrop);
        }
    }

    /// <summary>
    /// Shows a file picker filtered to database files; a cancelled picker gives null and nothing
    /// further happens. The chosen path goes to the same OpenFileAsync call that a drop uses.
    /// </summary>
    private async void OnChooseFileClick(object? sender, RoutedEventArgs e)
    {
        var path = await FilePicker.PickFileAsync(StorageProvider,
            "Choose the damaged SQL Server database (.mdf)",
            FilePicker.FilterMdf);
        if (path != null && this.Vm != null) await this.Vm.OpenFileAsync(path);
    }

    private async void OnChooseFolderClick(object? sender, RoutedEventArgs e)
    {
        var folder = await FilePicker.PickFolderAsync(StorageProvider, "Choose a folder for the recovered data");
        // Only replaces the folder text; the TextBox on the save step is bound to OutputFolder, so
        // the new path appears there through the binding.
        if (folder != null && this.Vm != null) this.Vm.OutputFolder = folder;
    }

    /// <summary>
    /// Runs repeatedly while a drag moves over the zone. Copy allows the drop and None refuses it,
    /// so dragging anything without a local .mdf file shows the no-drop cursor and OnDrop gets no
    /// path.
    /// </summary>
    private void OnDragOver(object? sender, DragEventArgs e)
    {
        e.DragEffects = FirstMdf(e) != null ? DragDropEffects.Copy : DragDropEffects.None;
        // Marking the event handled keeps it from bubbling to parent controls while the zone is
        // under the pointer.
        e.Handled = true;
    }

    private async void OnDrop(object? sender, DragEventArgs e)
    {
        var path = FirstMdf(e);
        // Handled is set before the await because the routed event finishes as soon as the handler
        // yields; a value set after the await would come too late for the event route.
        e.Handled = true;
        if (path != null && this.Vm != null) await this.Vm.OpenFileAsync(path);
    }

    /// <summary>
    /// Returns the local path of the first dropped item whose extension is .mdf, compared without
    /// case, so "Data.MDF" matches but "data.mdf.bak" does not (its extension is ".bak"). Returns
    /// null when the drag carries no files or none match.
    /// </summary>
    private static string? FirstMdf(DragEventArgs e)
    {
        // Checks the file format before reading the file list, so a drag of plain text or other
        // data is refused here.
        if (!e.DataTransfer.Contains(DataFormat.File)) return null;
        // A null file list is treated as empty, so the loop runs zero times and the method returns
        // null.
        foreach (var item in e.DataTransfer.TryGetFiles() ?? Array.Empty<IStorageItem>())
        {
            // Items that have no local file system path, such as entries from a storage provider
            // without one, give null here and are skipped.
            var path = item.TryGetLocalPath();
            if (path != null && Path.GetExtension(path)
                    .Equals(".mdf", StringComparison.OrdinalIgnoreCase))
                return path;
        }
        return null;
    }

    private async void OnLicenseClick(object? sender, RoutedEventArgs e)
    {
        AppLog.Log.Information("sql-recovery: opening the license dialog.");
        await LicenseDialog.ShowAsync(this, Icon);
        // The dialog may have changed the licence state, so the demo state is refreshed
        // afterwards. Post queues the call on the UI thread instead of running it inline, and the
        // lambda reads Vm again at the moment it runs.
        if (Vm != null) Dispatcher.UIThread.Post(() => Vm.Licensing.RefreshDemo());
    }

    /// <summary>
    /// Writes the text that the view model's BuildReport produces to a .txt file chosen by the
    /// user; a cancelled dialog writes nothing.
    /// </summary>
    private async void OnSaveReportClick(object? sender, RoutedEventArgs e)
    {
        var path = await FilePicker.SaveFileAsync(StorageProvider,
            "Save recovery report", "recovery-report.txt", FilePicker.FilterTxt);
        if (path != null && Vm != null)
        {
            // Clearing SaveError first hides any banner left from an earlier attempt, so the
            // banner shows only the result of this write.
            Vm.SaveError = null;
            // Only I/O and access-denied errors are caught. Their message goes into SaveError,
            // which the error banner on the done step shows. Any other exception type is not
            // caught here.
            try { await File.WriteAllTextAsync(path, Vm.BuildReport()); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Vm.SaveError = ex.Message; }
        }
    }

    private void BuildLayout()
    {
        Width = 1180;
        Height = 780;
        MinWidth = 980;
        MinHeight = 640;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // The window background follows the "PageBrush" resource through Dynamic, so it updates
        // whenever that resource changes, for example on a theme switch.
        Dynamic(this, BackgroundProperty, "PageBrush");

        // All six step panels are children of this one grid with no row or column set, so they
        // overlap in a single cell. Only the panel whose bound flag is true is visible, and if two
        // flags were true at once, both would draw on top of each other, the later child on top.
        var steps = new Grid
        {
            [Grid.ColumnProperty] = 1,
            Children =
            {
                BuildPickStep(),
                BuildScanStep(),
                BuildTablesStep(),
                BuildSaveStep(),
                BuildSavingStep(),
                BuildDoneStep(),
            }
        };

        // Two columns: a fixed 264-pixel sidebar and a star column that takes the rest of the
        // width. At the minimum width of 980, that leaves 716 pixels for the steps.
        var root = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("264,*"),
            Children =
            {
                new Sidebar { [Grid.ColumnProperty] = 0 },
                steps,
            }
        };
        // The root grid binds its background to the same resource as the window, so no gap in
        // another colour shows between the columns.
        Dynamic(root, Panel.BackgroundProperty, "PageBrush");

        Content = root;
    }

    /// <summary>
    /// Builds the first step: a heading, the drop zone with its own file button, an error banner
    /// for SelectError, an info card and three feature pills, all shown only while IsSelect is
    /// true.
    /// </summary>
    private Control BuildPickStep()
    {
        var chooseFile = new Button
        {
            Classes = { "primary" },
            Content = "Choose .mdf file…",
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        chooseFile.Click += OnChooseFileClick;

        // Assigns the field that OnOpened reads, so this method must run before the window opens.
        // AllowDrop in the initializer is what lets drag events reach this border at all.
        DropZone = new Border
        {
            Name = "DropZone",
            Classes = { "dropzone" },
            Background = Brushes.White,
            BorderBrush = DropZoneBorderBrush,
            BorderThickness = new Thickness(2),
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(32),
            Margin = new Thickness(0, 12, 0, 0),
            [DragDrop.AllowDropProperty] = true,
            Child = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                Spacing = 14,
                Children =
                {
                    IconBadge("IconDatabase", 32),
                    new TextBlock
                    {
                        Text = "Drag and drop the .mdf file here",
                        HorizontalAlignment = HorizontalAlignment.Center,
                        FontSize = 16,
                        FontWeight = FontWeight.SemiBold,
                    },
                    new TextBlock
                    {
                        Text = "or",
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Classes = { "muted" },
                    },
                    chooseFile,
                    Dynamic(new TextBlock
                    {
                        Text = "SQL Server 2005 · 2008 · 2012 · 2014 · 2016 · 2017 · 2019 · 2022",
                        HorizontalAlignment = HorizontalAlignment.Center,
                        FontSize = 12.5,
                        FontWeight = FontWeight.SemiBold,
                    }, TextBlock.ForegroundProperty, "AccentBrush"),
                }
            }
        };

        // A ScrollViewer wraps this step so the content can scroll when the window is shorter than
        // the stacked cards; the content stack is left-aligned and capped at 860 pixels.
        return new ScrollViewer
        {
            [!IsVisibleProperty] = new Binding("IsSelect"),
            Content = new StackPanel
            {
                Margin = new Thickness(52, 48, 52, 48),
                MaxWidth = 860,
                HorizontalAlignment = HorizontalAlignment.Left,
                Spacing = 14,
                Children =
                {
                    new TextBlock
                    {
                        // The eyebrow text comes from the view model's Brand.FullProductName path,
                        // not from a fixed string.
                        Classes = { "eyebrow" },
                        [!TextBlock.TextProperty] = new Binding("Brand.FullProductName"),
                    },
                    new TextBlock
                    {
                        Classes = { "h1" },
                        Text = "Which database do you want to recover?",
                    },
                    new TextBlock
                    {
                        Classes = { "muted" },
                        FontSize = 14.5,
                        TextWrapping = TextWrapping.Wrap,
                        Text = "Choose the SQL Server data file (.mdf) that will not attach, reports errors or is marked suspect. Its tables are read straight from the file; SQL Server is not needed. The file is only read, never changed.",
                    },
                    DropZone,
                    ErrorBanner("SelectError", 760),
                    new Border
                    {
                        Classes = { "card" },
                        Child = new Grid
                        {
                            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                            Children =
                            {
                                Dynamic(new PathIcon
                                {
                                    Data = IconData("IconInfo"),
                                    Width = 20,
                                    Height = 20,
                                    Margin = new Thickness(0, 0, 12, 0),
                                    VerticalAlignment = VerticalAlignment.Top,
                                }, TemplatedControl.ForegroundProperty, "AccentBrush"),
                                new TextBlock
                                {
                                    [Grid.ColumnProperty] = 1,
                                    TextWrapping = TextWrapping.Wrap,
                                    Classes = { "muted" },
                                    Text = "While SQL Server has the database open, its file cannot be read. Detach the database or stop the SQL Server service first, or copy the .mdf file and choose the copy. The .mdf file usually is in C:\\Program Files\\Microsoft SQL Server\\MSSQL…\\MSSQL\\DATA.",
                                },
                            }
                        }
                    },
                    new WrapPanel
                    {
                        Margin = new Thickness(0, 6, 0, 0),
                        ItemSpacing = 10,
                        LineSpacing = 10,
                        Children =
                        {
                            Pill("IconShield", "The data file is never changed"),
                            Pill("IconDatabase", "Damaged pages skipped, the rest recovered"),
                            Pill("IconOffline", "Works offline, nothing is uploaded"),
                        }
                    },
                }
            }
        };
    }

    /// <summary>
    /// The progress bar keeps ProgressBar's default range of 0 to 100, so ScanPercent is read as a
    /// percentage: 42.5 fills 42.5 percent of the bar, and values outside the range are clamped by
    /// RangeBase. The Stop button binds StopScanCommand, which is separate from the StopCommand
    /// used while saving.
    /// </summary>
    private Control BuildScanStep() => new StackPanel
    {
        [!IsVisibleProperty] = new Binding("IsScanning"),
        VerticalAlignment = VerticalAlignment.Center,
        HorizontalAlignment = HorizontalAlignment.Center,
        Spacing = 16,
        Width = 520,
        Children =
        {
            IconBadge("IconSearch", 30),
            new TextBlock
            {
                Classes = { "h2" },
                [!TextBlock.TextProperty] = new Binding("FileName"),
                HorizontalAlignment = HorizontalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
            },
            new ProgressBar
            {
                [!RangeBase.ValueProperty] = new Binding("ScanPercent"),
                Height = 8,
                CornerRadius = new CornerRadius(4),
            },
            new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("ScanStatus"),
                Classes = { "muted" },
                HorizontalAlignment = HorizontalAlignment.Center,
            },
            new Button
            {
                Classes = { "secondary" },
                Content = "Stop",
                HorizontalAlignment = HorizontalAlignment.Center,
                [!Button.CommandProperty] = new Binding("StopScanCommand"),
                Margin = new Thickness(0, 8, 0, 0),
            },
        }
    };

    /// <summary>
    /// Builds the table step: a header, database info, an optional warning, a 300-pixel table list
    /// next to a preview, and Back and Next buttons, shown while IsTables is true.
    /// </summary>
    private Control BuildTablesStep()
    {
        // The list card has an "All" and a "None" link above a ListBox of TableItem rows. Each row
        // is built by BuildTableItem with the TableItem as its DataContext.
        var tableList = new Border
        {
            Classes = { "card" },
            Padding = new Thickness(0),
            Child = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,*"),
                Children =
                {
                    new Grid
                    {
                        // The star column takes the selection text, which is trimmed with an
                        // ellipsis so the two Auto link buttons always keep their full width.
                        ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
                        Margin = new Thickness(14, 10, 10, 6),
                        Children =
                        {
                            new TextBlock
                            {
                                // SelectionText is shown exactly as the view model formats it.
                                [!TextBlock.TextProperty] = new Binding("SelectionText"),
                                Classes = { "muted" },
                                FontSize = 12,
                                VerticalAlignment = VerticalAlignment.Center,
                                TextTrimming = TextTrimming.CharacterEllipsis,
                            },
                            new Button
                            {
                                [Grid.ColumnProperty] = 1,
                                Classes = { "link" },
                                Content = "All",
                                [!Button.CommandProperty] = new Binding("SelectAllCommand"),
                            },
                            new Button
                            {
                                [Grid.ColumnProperty] = 2,
                                Classes = { "link" },
                                Content = "None",
                                [!Button.CommandProperty] = new Binding("SelectNoneCommand"),
                            },
                        }
                    },
                    new ListBox
                    {
                        [Grid.RowProperty] = 1,
                        [!ItemsControl.ItemsSourceProperty] = new Binding("Tables"),
                        [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedTable"),
                        Background = Brushes.Transparent,
                        ItemTemplate = new FuncDataTemplate<TableItem>((_, _) => BuildTableItem()),
                    },
                }
            }
        };

        // The preview card sits in column 2 of the outer list/preview grid, after the 16-pixel
        // spacer column.
        var preview = new Border
        {
            [Grid.ColumnProperty] = 2,
            Classes = { "card" },
            Padding = new Thickness(0),
            Child = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,*"),
                Children =
                {
                    new StackPanel
                    {
                        // Table name and preview note sit side by side on one line above the
                        // scrolling grid.
                        Orientation = Orientation.Horizontal,
                        Spacing = 10,
                        Margin = new Thickness(14, 10, 14, 10),
                        Children =
                        {
                            new TextBlock
                            {
                                // The fallback keeps the name empty when SelectedTable is null,
                                // before any table is picked, instead of leaving the binding
                                // unresolved.
                                [!TextBlock.TextProperty] = new Binding("SelectedTable.Name") { FallbackValue = "" },
                                FontWeight = FontWeight.SemiBold,
                            },
                            new TextBlock
                            {
                                [!TextBlock.TextProperty] = new Binding("PreviewNote"),
                                Classes = { "muted" },
                                FontSize = 12,
                                VerticalAlignment = VerticalAlignment.Center,
                            },
                        }
                    },
                    new ScrollViewer
                    {
                        [Grid.RowProperty] = 1,
                        HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                        Content = new StackPanel
                        {
                            Margin = new Thickness(14, 0, 14, 12),
                            Children =
                            {
                                new ItemsControl
                                {
                                    // Header and data rows are separate ItemsControls stacked
                                    // vertically. Columns line up only because every header and
                                    // cell is exactly 190 pixels wide and laid out in a horizontal
                                    // StackPanel. A row's cell n sits under header n, so Cells
                                    // must follow the same order as PreviewColumns.
                                    [!ItemsControl.ItemsSourceProperty] = new Binding("PreviewColumns"),
                                    ItemsPanel = new FuncTemplate<Panel?>(() => BuildPreviewColumnsPanel()),
                                    ItemTemplate = new FuncDataTemplate<string>((_, _) => BuildPreviewHeader()),
                                },
                                new ItemsControl
                                {
                                    [!ItemsControl.ItemsSourceProperty] = new Binding("Preview"),
                                    ItemTemplate = new FuncDataTemplate<PreviewRow>((_, _) => BuildPreviewRow()),
                                },
                            }
                        }
                    },
                }
            }
        };

        // Row layout: the three Auto rows hold the heading block, the database info and the
        // warning, the star row gives all remaining height to the list and preview, and the last
        // Auto row holds the buttons.
        return new Grid
        {
            [!IsVisibleProperty] = new Binding("IsTables"),
            Margin = new Thickness(40, 36, 40, 28),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*,Auto"),
            Children =
            {
                new StackPanel
                {
                    // The eyebrow, title and summary form row 0 of the outer grid, since this
                    // stack sets no row.
                    Spacing = 4,
                    Children =
                    {
                        new TextBlock
                        {
                            // The eyebrow shows the opened file's name, as on the save step.
                            Classes = { "eyebrow" },
                            [!TextBlock.TextProperty] = new Binding("FileName"),
                        },
                        new TextBlock
                        {
                            Classes = { "h1" },
                            Text = "Tables found",
                        },
                        new TextBlock
                        {
                            Classes = { "muted" },
                            [!TextBlock.TextProperty] = new Binding("TablesSummary"),
                            TextTrimming = TextTrimming.CharacterEllipsis,
                        },
                    }
                },
                new TextBlock
                {
                    [Grid.RowProperty] = 1,
                    [!TextBlock.TextProperty] = new Binding("DatabaseInfo"),
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = 14,
                    Margin = new Thickness(0, 12, 0, 0),
                },
                new Border
                {
                    [Grid.RowProperty] = 2,
                    Classes = { "health" },
                    CornerRadius = new CornerRadius(10),
                    Padding = new Thickness(14, 10, 14, 10),
                    Margin = new Thickness(0, 10, 0, 0),
                    [!IsVisibleProperty] = new Binding("WarningText") { Converter = StringConverters.IsNotNullOrEmpty },
                    Child = new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("WarningText"),
                        TextWrapping = TextWrapping.Wrap,
                    },
                },
                new Grid
                {
                    [Grid.RowProperty] = 3,
                    ColumnDefinitions = new ColumnDefinitions("300,16,*"),
                    Margin = new Thickness(0, 14, 0, 0),
                    Children = { tableList, preview },
                },
                new StackPanel
                {
                    [Grid.RowProperty] = 4,
                    Orientation = Orientation.Horizontal,
                    Spacing = 10,
                    Margin = new Thickness(0, 16, 0, 0),
                    Children =
                    {
                        new Button
                        {
                            // Back and Next are bound commands, so their CanExecute controls
                            // whether they are enabled.
                            Classes = { "secondary" },
                            Content = "Back",
                            [!Button.CommandProperty] = new Binding("BackCommand"),
                        },
                        new Button
                        {
                            Classes = { "primary" },
                            [!Button.CommandProperty] = new Binding("GoToSaveCommand"),
                            Content = new StackPanel
                            {
                                Orientation = Orientation.Horizontal,
                                Spacing = 8,
                                Children =
                                {
                                    new PathIcon
                                    {
                                        // The icon's foreground is fixed to white instead of
                                        // following a resource, so it matches the text on the
                                        // primary button in any theme.
                                        Data = IconData("IconSave"),
                                        Width = 16,
                                        Height = 16,
                                        Foreground = Brushes.White,
                                    },
                                    new TextBlock { Text = "Next: save tables" },
                                }
                            }
                        },
                    }
                },
            }
        };
    }

    /// <summary>
    /// Builds the save step: format choice, output folder and name, a trial notice while the
    /// licence is a demo, the save error banner, and Back and Save buttons, shown while IsSave is
    /// true.
    /// </summary>
    private Control BuildSaveStep()
    {
        // Column 1 of the folder row's "*,Auto" grid, so the TextBox in column 0 stretches and the
        // button keeps its natural width.
        var changeFolder = new Button
        {
            [Grid.ColumnProperty] = 1,
            Classes = { "secondary" },
            Content = "Change…",
            Margin = new Thickness(8, 0, 0, 0),
        };
        // The folder button is a plain click handler and not a command, because the folder picker
        // needs this window's StorageProvider.
        changeFolder.Click += OnChooseFolderClick;

        // A separate button instance from the one on the done step, because a control can have
        // only one parent in the tree. Both instances open the same license dialog.
        var buyFullVersion = new Button
        {
            [Grid.ColumnProperty] = 2,
            Classes = { "primary" },
            Content = "Buy full version",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(14, 0, 0, 0),
        };
        buyFullVersion.Click += OnLicenseClick;

        // The notice is visible only while Licensing.IsDemo is true. Its background follows the
        // "AccentSoftBrush" resource through Dynamic.
        var trialNotice = Dynamic(new Border
        {
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(18),
            [!IsVisibleProperty] = new Binding("Licensing.IsDemo"),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                Children =
                {
                    Dynamic(new PathIcon
                    {
                        Data = IconData("IconInfo"),
                        Width = 22,
                        Height = 22,
                        Margin = new Thickness(0, 0, 14, 0),
                        VerticalAlignment = VerticalAlignment.Top,
                    }, TemplatedControl.ForegroundProperty, "AccentBrush"),
                    new StackPanel
                    {
                        [Grid.ColumnProperty] = 1,
                        Spacing = 4,
                        Children =
                        {
                            new TextBlock
                            {
                                // Title and message come from the Licensing object, so the wording
                                // changes with the licence state after RefreshDemo runs.
                                [!TextBlock.TextProperty] = new Binding("Licensing.Title"),
                                FontWeight = FontWeight.SemiBold,
                            },
                            new TextBlock
                            {
                                Classes = { "muted" },
                                [!TextBlock.TextProperty] = new Binding("Licensing.Message"),
                                TextWrapping = TextWrapping.Wrap,
                            },
                        }
                    },
                    buyFullVersion,
                }
            }
        }, Border.BackgroundProperty, "AccentSoftBrush");

        // The two format radio buttons are two-way bound to IsScript and IsCsv and share one
        // group, so checking one unchecks the other and both view-model flags get updated. The
        // deleted-rows checkbox appears only when HasDeletedRows is true.
        return new ScrollViewer
        {
            [!IsVisibleProperty] = new Binding("IsSave"),
            Content = new StackPanel
            {
                Margin = new Thickness(52, 48, 52, 48),
                MaxWidth = 780,
                HorizontalAlignment = HorizontalAlignment.Left,
                Spacing = 14,
                Children =
                {
                    new TextBlock
                    {
                        // As on the other steps, the eyebrow shows the opened file's name.
                        Classes = { "eyebrow" },
                        [!TextBlock.TextProperty] = new Binding("FileName"),
                    },
                    new TextBlock
                    {
                        Classes = { "h1" },
                        Text = "How should the tables be saved?",
                    },
                    new Border
                    {
                        Classes = { "card" },
                        Margin = new Thickness(0, 8, 0, 0),
                        Child = new StackPanel
                        {
                            Spacing = 10,
                            Children =
                            {
                                FormatOption("IsScript", "SQL script (.sql)",
                                    "CREATE TABLE and INSERT statements that rebuild the tables in SQL Server."),
                                FormatOption("IsCsv", "CSV files",
                                    "One file per table, for Excel or to import into any database."),
                                new CheckBox
                                {
                                    [!ToggleButton.IsCheckedProperty] = new Binding("IncludeDeleted"),
                                    [!IsVisibleProperty] = new Binding("HasDeletedRows"),
                                    Margin = new Thickness(0, 4, 0, 0),
                                    Content = new TextBlock
                                    {
                                        Text = "Also save deleted rows that are still in the file (they are marked)",
                                        TextWrapping = TextWrapping.Wrap,
                                    },
                                },
                                new TextBlock
                                {
                                    Classes = { "muted" },
                                    FontSize = 12.5,
                                    TextWrapping = TextWrapping.Wrap,
                                    [!TextBlock.TextProperty] = new Binding("FormatNote"),
                                },
                            }
                        }
                    },
                    new Border
                    {
                        Classes = { "card" },
                        Child = new StackPanel
                        {
                            Spacing = 12,
                            Children =
                            {
                                new TextBlock
                                {
                                    // TextBox text binds two-way by default, so folder and name
                                    // edits go straight into OutputFolder and OutputName. A path
                                    // picked with "Change…" replaces whatever was typed.
                                    Text = "Folder",
                                    FontWeight = FontWeight.SemiBold,
                                },
                                new Grid
                                {
                                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                                    Children =
                                    {
                                        new TextBox { [!TextBox.TextProperty] = new Binding("OutputFolder") },
                                        changeFolder,
                                    }
                                },
                                new TextBlock
                                {
                                    [!TextBlock.TextProperty] = new Binding("NameLabel"),
                                    FontWeight = FontWeight.SemiBold,
                                    Margin = new Thickness(0, 6, 0, 0),
                                },
                                new TextBox { [!TextBox.TextProperty] = new Binding("OutputName") },
                            }
                        }
                    },
                    trialNotice,
                    ErrorBanner("SaveError", 680),
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 10,
                        Children =
                        {
                            new Button
                            {
                                // On the save step, Back uses the same BackCommand as on the table
                                // step; the view model decides which step it returns to.
                                Classes = { "secondary" },
                                Content = "Back",
                                [!Button.CommandProperty] = new Binding("BackCommand"),
                            },
                            new Button
                            {
                                Classes = { "primary" },
                                Content = "Save tables",
                                [!Button.CommandProperty] = new Binding("SaveCommand"),
                            },
                        }
                    },
                }
            }
        };
    }

    /// <summary>
    /// Shown while IsWorking is true, with the bar again on the default 0 to 100 range, so
    /// WorkPercent is a percentage. The long status text is trimmed with an ellipsis so the fixed
    /// 560-pixel column never grows.
    /// </summary>
    private Control BuildSavingStep() => new StackPanel
    {
        [!IsVisibleProperty] = new Binding("IsWorking"),
        VerticalAlignment = VerticalAlignment.Center,
        HorizontalAlignment = HorizontalAlignment.Center,
        Spacing = 16,
        Width = 560,
        Children =
        {
            IconBadge("IconSave", 30),
            new TextBlock
            {
                Classes = { "h1" },
                Text = "Saving the tables…",
                HorizontalAlignment = HorizontalAlignment.Center,
            },
            new ProgressBar
            {
                [!RangeBase.ValueProperty] = new Binding("WorkPercent"),
                Height = 10,
                CornerRadius = new CornerRadius(5),
            },
            new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("WorkStatus"),
                HorizontalAlignment = HorizontalAlignment.Center,
                FontSize = 14,
                TextTrimming = TextTrimming.CharacterEllipsis,
            },
            new Button
            {
                Classes = { "secondary" },
                Content = "Stop",
                HorizontalAlignment = HorizontalAlignment.Center,
                [!Button.CommandProperty] = new Binding("StopCommand"),
                Margin = new Thickness(0, 10, 0, 0),
            },
        }
    };

    /// <summary>
    /// Builds the done step: a check badge, the result texts, optional warning and limit panels,
    /// the save error banner, and actions to open the result, show it in its folder, save a report
    /// or start over. Shown while IsDone is true.
    /// </summary>
    private Control BuildDoneStep()
    {
        // A second instance of the licence button; it is column 1 of the limit panel's "*,Auto"
        // grid, next to the wrapping limit text.
        var buyFullVersion = new Button
        {
            [Grid.ColumnProperty] = 1,
            Classes = { "primary" },
            Content = "Buy full version",
            Margin = new Thickness(12, 0, 0, 0),
        };
        buyFullVersion.Click += OnLicenseClick;

        // Report saving is a click handler and not a command, because it needs the window's
        // StorageProvider for the save dialog.
        var saveReport = new Button
        {
            Classes = { "secondary" },
            Content = "Save report…",
        };
        saveReport.Click += OnSaveReportClick;

        // The badge is 64 by 64 with corner radius 32, half its side, so it renders as a circle.
        // Badge colours come from the "OkBrush" and "OkSoftBrush" resources.
        return new ScrollViewer
        {
            [!IsVisibleProperty] = new Binding("IsDone"),
            Content = new StackPanel
            {
                Margin = new Thickness(52, 48, 52, 48),
                MaxWidth = 780,
                HorizontalAlignment = HorizontalAlignment.Left,
                Spacing = 14,
                Children =
                {
                    Dynamic(new Border
                    {
                        Width = 64,
                        Height = 64,
                        CornerRadius = new CornerRadius(32),
                        HorizontalAlignment = HorizontalAlignment.Left,
                        Child = Dynamic(new PathIcon
                        {
                            Data = IconData("IconCheck"),
                            Width = 36,
                            Height = 36,
                        }, TemplatedControl.ForegroundProperty, "OkBrush"),
                    }, Border.BackgroundProperty, "OkSoftBrush"),
                    new TextBlock
                    {
                        Classes = { "h1" },
                        Text = "Tables recovered",
                    },
                    new Border
                    {
                        Classes = { "card" },
                        Child = new StackPanel
                        {
                            Spacing = 8,
                            Children =
                            {
                                new TextBlock
                                {
                                    // ResultText, FormatNote and ResultPath are stacked as
                                    // separate lines; the path text is smaller so long folder
                                    // paths wrap without crowding the summary.
                                    [!TextBlock.TextProperty] = new Binding("ResultText"),
                                    TextWrapping = TextWrapping.Wrap,
                                    FontSize = 14.5,
                                    LineHeight = 22,
                                },
                                new TextBlock
                                {
                                    [!TextBlock.TextProperty] = new Binding("FormatNote"),
                                    Classes = { "muted" },
                                    TextWrapping = TextWrapping.Wrap,
                                },
                                new TextBlock
                                {
                                    Classes = { "muted" },
                                    FontSize = 12,
                                    [!TextBlock.TextProperty] = new Binding("ResultPath"),
                                    TextWrapping = TextWrapping.Wrap,
                                },
                            }
                        }
                    },
                    new Border
                    {
                        Classes = { "health" },
                        CornerRadius = new CornerRadius(10),
                        Padding = new Thickness(14, 10, 14, 10),
                        [!IsVisibleProperty] = new Binding("ResultWarnings") { Converter = StringConverters.IsNotNullOrEmpty },
                        Child = new TextBlock
                        {
                            [!TextBlock.TextProperty] = new Binding("ResultWarnings"),
                            TextWrapping = TextWrapping.Wrap,
                        },
                    },
                    Dynamic(new Border
                    {
                        CornerRadius = new CornerRadius(12),
                        Padding = new Thickness(16),
                        [!IsVisibleProperty] = new Binding("ResultLimited"),
                        Child = new Grid
                        {
                            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                            Children =
                            {
                                new TextBlock
                                {
                                    // The limit panel shows only while ResultLimited is true; its
                                    // text and the buy button share one row.
                                    [!TextBlock.TextProperty] = new Binding("ResultLimitText"),
                                    TextWrapping = TextWrapping.Wrap,
                                    VerticalAlignment = VerticalAlignment.Center,
                                },
                                buyFullVersion,
                            }
                        }
                    }, Border.BackgroundProperty, "AccentSoftBrush"),
                    ErrorBanner("SaveError", 680),
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 10,
                        Children =
                        {
                            new Button
                            {
                                // The open button's label is bound to OpenLabel and not fixed, so
                                // the view model can word it for the result that was saved.
                                Classes = { "primary" },
                                [!ContentControl.ContentProperty] = new Binding("OpenLabel"),
                                [!Button.CommandProperty] = new Binding("OpenResultCommand"),
                            },
                            new Button
                            {
                                Classes = { "secondary" },
                                Content = "Show in folder",
                                [!Button.CommandProperty] = new Binding("ShowInFolderCommand"),
                            },
                            saveReport,
                            new Button
                            {
                                Classes = { "secondary" },
                                Content = "Recover another",
                                [!Button.CommandProperty] = new Binding("StartOverCommand"),
                            },
                        }
                    },
                }
            }
        };
    }

    /// <summary>
    /// Row template for the table list; its bindings resolve against the TableItem that the ListBox
    /// gives each row.
    /// </summary>
    private static Control BuildTableItem() => new Grid
    {
        ColumnDefinitions = new ColumnDefinitions("Auto,*"),
        Children =
        {
            new CheckBox
            {
                // IsSelected marks the table for saving, separately from the ListBox selection
                // that drives the preview. CanSave disables the box for tables that cannot be
                // saved, and MinWidth 0 clears any minimum width the theme sets so the box takes
                // only its own width.
                [!ToggleButton.IsCheckedProperty] = new Binding("IsSelected"),
                [!IsEnabledProperty] = new Binding("CanSave"),
                VerticalAlignment = VerticalAlignment.Center,
                MinWidth = 0,
                Margin = new Thickness(0, 0, 6, 0),
            },
            new StackPanel
            {
                [Grid.ColumnProperty] = 1,
                Spacing = 1,
                VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    new TextBlock
                    {
                        // Name and details are both trimmed with an ellipsis to fit the 300-pixel
                        // list column.
                        [!TextBlock.TextProperty] = new Binding("Name"),
                        FontWeight = FontWeight.SemiBold,
                        TextTrimming = TextTrimming.CharacterEllipsis,
                    },
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("Details"),
                        Classes = { "muted" },
                        FontSize = 12,
                        TextTrimming = TextTrimming.CharacterEllipsis,
                    },
                }
            },
        }
    };

    /// <summary>
    /// Returns a new horizontal panel each call, because the items panel of each ItemsControl needs
    /// its own instance; header and rows share this factory so they lay out the same way.
    /// </summary>
    private static Panel BuildPreviewColumnsPanel() => new StackPanel { Orientation = Orientation.Horizontal };

    /// <summary>
    /// Header cell, 190 pixels wide like the data cells, with only a right border as a column
    /// separator and a background that follows "AccentSoftBrush".
    /// </summary>
    private static Control BuildPreviewHeader() => Dynamic(new Border
    {
        Width = 190,
        Padding = new Thickness(8, 6),
        BorderBrush = new ImmutableSolidColorBrush(0xFFE4E7EC),
        BorderThickness = new Thickness(0, 0, 1, 0),
        Child = PreviewCell(FontWeight.SemiBold),
    }, Border.BackgroundProperty, "AccentSoftBrush");

    /// <summary>
    /// One data row: an inner ItemsControl over the row's Cells, laid out horizontally. Each cell
    /// has right and bottom borders, so stacked rows form a grid.
    /// </summary>
    private static Control BuildPreviewRow() => new ItemsControl
    {
        [!ItemsControl.ItemsSourceProperty] = new Binding("Cells"),
        ItemsPanel = new FuncTemplate<Panel?>(() => BuildPreviewColumnsPanel()),
        ItemTemplate = new FuncDataTemplate<string>((_, _) => new Border
        {
            Width = 190,
            Padding = new Thickness(8, 5),
            BorderBrush = new ImmutableSolidColorBrush(0xFFEEF0F3),
            BorderThickness = new Thickness(0, 0, 1, 1),
            Child = PreviewCell(FontWeight.Normal),
        }),
    };

    /// <summary>
    /// An empty Binding binds to the DataContext itself, here the cell's string. The tooltip
    /// repeats the same string, so a value trimmed to the 190-pixel cell can still be read in full
    /// on hover.
    /// </summary>
    private static TextBlock PreviewCell(FontWeight weight) => new()
    {
        [!TextBlock.TextProperty] = new Binding(),
        [!ToolTip.TipProperty] = new Binding(),
        FontWeight = weight,
        FontSize = 12,
        TextTrimming = TextTrimming.CharacterEllipsis,
    };

    /// <summary>
    /// An instance method because IconData looks up resources through this window. The icon size is
    /// given separately from the fixed 64-pixel badge, so callers pass 30 or 32.
    /// </summary>
    private Border IconBadge(string icon, double size) => new()
    {
        Classes = { "iconbadge" },
        HorizontalAlignment = HorizontalAlignment.Center,
        Width = 64,
        Height = 64,
        CornerRadius = new CornerRadius(16),
        Child = new PathIcon
        {
            Data = IconData(icon),
            Width = size,
            Height = size,
        },
    };

    /// <summary>
    /// A rounded label of icon and text; its look comes from the "pill" style class.
    /// </summary>
    private Border Pill(string icon, string text) => new()
    {
        Classes = { "pill" },
        Child = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children =
            {
                new PathIcon { Data = IconData(icon) },
                new TextBlock { Text = text },
            }
        },
    };

    /// <summary>
    /// Reused for SelectError and SaveError by taking the property path as a parameter. It shows
    /// whenever the bound value is non-null, so an empty string still shows the banner; the warning
    /// boxes instead use IsNotNullOrEmpty.
    /// </summary>
    private Border ErrorBanner(string errorPath, double maxWidth) => new()
    {
        CornerRadius = new CornerRadius(10),
        Padding = new Thickness(14, 10, 14, 10),
        Background = ErrorBackgroundBrush,
        [!IsVisibleProperty] = new Binding(errorPath) { Converter = ObjectConverters.IsNotNull },
        Child = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            Children =
            {
                new PathIcon
                {
                    // The icon and text take the fixed error brush and not a theme resource, so
                    // they match the fixed banner background.
                    Data = IconData("IconAlert"),
                    Width = 18,
                    Height = 18,
                    Foreground = ErrorForegroundBrush,
                },
                new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding(errorPath),
                    Foreground = ErrorForegroundBrush,
                    TextWrapping = TextWrapping.Wrap,
                    MaxWidth = maxWidth,
                },
            }
        },
    };

    /// <summary>
    /// Radio buttons that share GroupName "format" are mutually exclusive. Each is bound two-way to
    /// its own boolean, so the view model sees the checked option as true and the other as false.
    /// </summary>
    private static RadioButton FormatOption(string checkedPath, string title, string description) => new()
    {
        GroupName = "format",
        [!ToggleButton.IsCheckedProperty] = new Binding(checkedPath),
        Content = new StackPanel
        {
            Spacing = 2,
            Children =
            {
                new TextBlock
                {
                    // The title and a smaller muted description are stacked inside the radio
                    // button's content, so clicking either text selects the option.
                    Text = title,
                    FontWeight = FontWeight.SemiBold,
                },
                new TextBlock
                {
                    Text = description,
                    Classes = { "muted" },
                    FontSize = 12.5,
                    TextWrapping = TextWrapping.Wrap,
                },
            }
        },
    };

    /// <summary>
    /// Looks the key up once, at build time, and returns null when the key is missing or is not a
    /// Geometry; a PathIcon with null Data draws nothing. Unlike Dynamic, the result does not
    /// follow later resource changes.
    /// </summary>
    private Geometry? IconData(string key) => this.FindResource(key) as Geometry;

    /// <summary>
    /// Binds a property to a resource key and returns the same control, so it can wrap a control
    /// inline inside an object initializer.
    /// </summary>
    private static T Dynamic<T>(T target, AvaloniaProperty property, string key) where T : Control
    {
        // GetResourceObservable produces a new value whenever the resource behind the key changes,
        // so the bound property follows theme and resource updates for the control's whole
        // lifetime.
        target.Bind(property, target.GetResourceObservable(key));
        return target;
    }
}
