/*
 * Wraps the storage provider's open, folder and save dialogs so that each call shows one dialog
 * and returns a local file-system path. It returns null when the user cancels or when the chosen
 * item has no local path. The two filters are meant to be handed to these dialogs.
 */
using Avalonia.Platform.Storage;

namespace BriroNor.UI.Services;

/// <summary>The system's file and folder pickers, each giving a local path or null.</summary>
public static class FilePicker
{
    public static readonly FilePickerFileType FilterMdf = new("SQL Server data files")
    {
        Patterns = new[] { "*.mdf", "*.ndf" }
    };

    public static readonly FilePickerFileType FilterTxt = new("Text files")
    {
        Patterns = new[] { "*.txt" }
    };

    public static async Task<string?> PickFileAsync(IStorageProvider provider, string title, FilePickerFileType filter)
    {
        // The All entry after the given filter lets any file be picked even when its extension
        // does not match.
        var files = await provider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
            FileTypeFilter = new[] { filter, FilePickerFileTypes.All },
        });
        return files.Count > 0 ? files[0].TryGetLocalPath() : null;
    }

    public static async Task<string?> PickFolderAsync(IStorageProvider provider, string title)
    {
        var folders = await provider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
        });
        return folders.Count > 0 ? folders[0].TryGetLocalPath() : null;
    }

    public static async Task<string?> SaveFileAsync(IStorageProvider provider, string title, string suggestedName,
        FilePickerFileType filter)
    {
        // DefaultExtension is the suggested name's extension without its dot: "shop.sql" gives
        // "sql", and a name with no extension gives an empty string.
        var file = await provider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = title,
            SuggestedFileName = suggestedName,
            DefaultExtension = Path.GetExtension(suggestedName).TrimStart('.'),
            FileTypeChoices = new[] { filter },
        });
        return file?.TryGetLocalPath();
    }
}
