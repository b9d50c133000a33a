using System.Diagnostics;
using System.Security.Principal;

namespace DriveSpacer.Util;

/// <summary>Starting programs, settings pages and Explorer through the Windows shell.</summary>
public static class Shell
{
    /// <summary>Whether this process runs elevated.</summary>
    public static bool IsAdmin
    {
        get
        {
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }

    /// <summary>Starts this program again as administrator; false when the UAC prompt was declined.</summary>
    public static bool RestartAsAdmin() => RunElevated(Environment.ProcessPath, "");

    /// <summary>Starts a command as administrator; false when the UAC prompt was declined or it couldn't start.</summary>
    public static bool RunElevated(string? command, string arguments)
    {
        if (string.IsNullOrEmpty(command)) return false;
        try
        {
            using var process = Process.Start(new ProcessStartInfo(command, arguments) { UseShellExecute = true, Verb = "runas" });
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Opens a program, a URI (ms-settings:, windowsdefender:// …), a shell: folder or an .msc
    /// file. A failure is swallowed: the callers are click handlers.
    /// </summary>
    public static void Open(string target, string arguments)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo(target, arguments) { UseShellExecute = true });
        }
        catch { /* nothing to open it with */ }
    }

    /// <summary>Opens File Explorer with the item selected, or the nearest folder that still exists.</summary>
    public static void Reveal(string path)
    {
        if (File.Exists(path) || Directory.Exists(path))
        {
            Open("explorer.exe", $"/select,\"{path}\"");
            return;
        }
        var folder = Path.GetDirectoryName(path);
        while (!string.IsNullOrEmpty(folder) && !Directory.Exists(folder)) folder = Path.GetDirectoryName(folder);
        if (!string.IsNullOrEmpty(folder)) Open("explorer.exe", $"\"{folder}\"");
    }
}
