using System;
using System.IO;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;

namespace BriroNor.Tools.SqlRecovery.Views;

public partial class SqlRecoveryWindow : Window
{
    private static readonly FilePickerFileType DataFiles = new("SQL Server data files")
    {
        Patterns = new[] { "*.mdf", "*.ndf" }
    };

    public SqlRecoveryWindow()
    {
        InitializeComponent();

        var dropZone = DropZone;
        dropZone.AddHandler(DragDrop.DragOverEvent, (_, e) =>
        {
            e.DragEffects = DragDropEffects.Copy;
            dropZone.Classes.Add("dragover");
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        dropZone.AddHandler(DragDrop.DragLeaveEvent, (_, _) => dropZone.Classes.Remove("dragover"), RoutingStrategies.Direct | RoutingStrategies.Bubble);
        AddHandler(DragDrop.DropEvent, OnDrop, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        DragDrop.SetAllowDrop(this, true);

        Closed += (_, _) => (DataContext as IDisposable)?.Dispose();
    }

    private BriroNor.Tools.SqlRecovery.ViewModels.SqlRecoveryViewModel Vm => (BriroNor.Tools.SqlRecovery.ViewModels.SqlRecoveryViewModel)DataContext!;

    private async void OnChooseFileClick(object? sender, RoutedEventArgs e)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Choose the SQL Server data file",
            AllowMultiple = false,
            FileTypeFilter = new[] { DataFiles, FilePickerFileTypes.All },
        });
        if (files.Count > 0 && files[0].TryGetLocalPath() is { } path)
        {
            await Vm.OpenFileAsync(path);
        }
    }

    private async void OnDrop(object? sender, DragEventArgs e)
    {
        DropZone.Classes.Remove("dragover");
        var path = e.DataTransfer.TryGetFiles()?.Select(f => f.TryGetLocalPath()).FirstOrDefault(p => p is not null);
        e.Handled = true;
        if (path is not null && Vm.IsSelect)
        {
            await Vm.OpenFileAsync(path);
        }
    }

    private async void OnChooseFolderClick(object? sender, RoutedEventArgs e)
    {
        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Save the recovered tables in",
            AllowMultiple = false,
        });
        if (folders.Count > 0 && folders[0].TryGetLocalPath() is { } path)
        {
            Vm.OutputFolder = path;
        }
    }

    private async void OnSaveReportClick(object? sender, RoutedEventArgs e)
    {
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Save report",
            SuggestedFileName = "SQL recovery report.txt",
            DefaultExtension = "txt",
        });
        var path = file?.TryGetLocalPath();
        if (path is not null)
        {
            await File.WriteAllTextAsync(path, Vm.BuildReport());
        }
    }

    private async void OnLicenseClick(object? sender, RoutedEventArgs e)
    {
        var dialog = new BriroNor.UI.Views.LicenseWindow(Vm.Licensing);
        await dialog.ShowDialog(this);
    }
}
