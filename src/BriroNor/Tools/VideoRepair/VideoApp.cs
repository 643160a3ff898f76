/*
 * Starts the Avalonia app for the video repair tool. It loads branding from VideoTool.Info and
 * applies it as the theme. When running as a classic desktop app, it builds the repair window
 * bound to a new view model and passes it to ToolStartup.ShowWithSplash.
 */
using System.IO;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using BriroNor.Tools.VideoRepair.ViewModels;
using BriroNor.Tools.VideoRepair.Views;
using BriroNor.UI;

namespace BriroNor.Tools.VideoRepair;

public class VideoApp : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        var branding = Branding.Load(VideoTool.Info);
        BrandTheme.Apply(this, branding);

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var args = desktop.Args ?? System.Array.Empty<string>();
            var vm = new VideoRepairViewModel(branding);
            var window = new VideoRepairWindow { DataContext = vm };
            // A file is opened automatically only when there is exactly one argument and it names
            // an existing file. Waiting for Opened means the window exists before loading begins.
            if (args.Length == 1 && File.Exists(args[0]))
                window.Opened += async (_, _) => await vm.OpenVideoAsync(args[0]);
            ToolStartup.ShowWithSplash(desktop, branding, window);
        }
        base.OnFrameworkInitializationCompleted();
    }
}
