using System.Diagnostics;

namespace BriroNor.UI;

/// <summary>Hands files to the desktop: open with their program, or show them in their folder.</summary>
public static class Shell
{
    public static void Open(string path)
    {
        if (OperatingSystem.IsWindows())
        {
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        else
        {
            Start(OperatingSystem.IsMacOS() ? "open" : "xdg-open", path);
        }
    }

    /// <summary>Opens the file's folder, with the file selected where the desktop can do that.</summary>
    public static void ShowInExplorer(string path)
    {
        if (OperatingSystem.IsWindows())
        {
            Start("explorer.exe", "/select," + path);
        }
        else if (OperatingSystem.IsMacOS())
        {
            Start("open", "-R", path);
        }
        else
        {
            Start("xdg-open", Path.GetDirectoryName(path) ?? path);
        }
    }

    private static void Start(string program, params string[] args)
    {
        var info = new ProcessStartInfo(program) { UseShellExecute = false };
        foreach (var a in args)
        {
            info.ArgumentList.Add(a);
        }
        Process.Start(info)?.Dispose();
    }
}
