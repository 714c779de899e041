using System.ComponentModel;
using System.Diagnostics;
using BriroNor.Core.Logging;

namespace BriroNor.UI;

/// <summary>Hands files and folders to the system's own programs.</summary>
public static class Shell
{
    /// <summary>Opens a file or folder with the program the system uses for it.</summary>
    public static void Open(string path)
    {
        // Outside Windows the path goes in ArgumentList as a single argument, so spaces in it need
        // no quoting.
        if (OperatingSystem.IsWindows()) Start(new ProcessStartInfo(path) { UseShellExecute = true });
        else Start(new ProcessStartInfo(OperatingSystem.IsMacOS() ? "open" : "xdg-open") { ArgumentList = { path } });
    }

    /// <summary>Shows a file in the file manager; elsewhere than Windows, opens the folder that holds it.</summary>
    public static void ShowInExplorer(string path)
    {
        // The path is quoted after /select, so one with spaces stays whole.
        if (OperatingSystem.IsWindows()) Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\""));
        else Open(Path.GetDirectoryName(path) ?? path);
    }

    private static void Start(ProcessStartInfo info)
    {
        // A failed start is only logged, so a missing opener is not thrown back to the caller.
        try
        {
            Process.Start(info)?.Dispose();
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or PlatformNotSupportedException)
        {
            AppLog.Log.Information($"Could not start {info.FileName}: {ex.Message}");
        }
    }
}
