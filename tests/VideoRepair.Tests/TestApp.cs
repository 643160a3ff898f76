using Avalonia;
using Avalonia.Headless;
using BriroNor.Tools.VideoRepair;

[assembly: AvaloniaTestApplication(typeof(BriroNor.Tests.TestApp))]

namespace BriroNor.Tests;

/// <summary>Runs the program's own application, with its styles and brand, on the headless platform.</summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<VideoApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

/// <summary>The test clips, and damaged copies of them in a folder of the test's own.</summary>
internal static class Clips
{
    public static string Path(string name) => System.IO.Path.Combine(AppContext.BaseDirectory, "Clips", name);

    /// <summary>Copies the first <paramref name="part"/> of a clip into <paramref name="folder"/>, as a
    /// copy or recording cut short would be.</summary>
    public static string Cut(string name, double part, string folder, string? newName = null)
    {
        var bytes = File.ReadAllBytes(Path(name));
        var path = System.IO.Path.Combine(folder, newName ?? name);
        File.WriteAllBytes(path, bytes[..(int)(bytes.Length * part)]);
        return path;
    }

    public static string NewFolder() => Directory.CreateTempSubdirectory("video-repair-").FullName;
}
