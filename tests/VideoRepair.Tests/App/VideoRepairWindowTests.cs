/*
 * Exercises the program as its lifetime starts it, and its main window as a user clicks it, on the
 * headless platform. The start test passes a video path as an argument and records each window
 * that opens. The purchase test raises a button click and looks for the owned license window.
 * Until polls for a result while it pumps the dispatcher, because the window and the check appear
 * only after queued work has run.
 */
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using BriroNor.Tools.VideoRepair.ViewModels;
using BriroNor.Tools.VideoRepair.Views;
using BriroNor.UI.Views;
using Xunit;

namespace BriroNor.Tests.App;

/// <summary>The program's start and its window, as the application builds them.</summary>
public sealed class VideoRepairWindowTests
{
    [AvaloniaFact]
    public async Task Start_WithAVideo_ShowsSplashThenWindow_AndChecksIt()
    {
        // A second application of the program's, with a desktop lifetime of the test's own; the
        // headless one keeps running the windows.
        var app = new BriroNor.Tools.VideoRepair.VideoApp();
        // Passing the clip as an argument makes the app check it on start without a user choosing
        // a file.
        var desktop = new ClassicDesktopStyleApplicationLifetime { Args = [Clips.Path("h264-faststart.mp4")] };
        app.ApplicationLifetime = desktop;
        var opened = new List<Window>();
        // Disposing the handler at the end of the test removes it, so windows that later tests
        // open are not recorded here.
        using var _ = Window.WindowOpenedEvent.AddClassHandler<Window>((w, _) => opened.Add(w));
        app.OnFrameworkInitializationCompleted();

        // Right after initialization only the splash is open, and no main window has been set yet.
        var splash = Assert.Single(opened);
        Assert.Null(desktop.MainWindow);
        Assert.Equal("BriroNor Video Repair", splash.Title);
        var window = await Until(() => desktop.MainWindow as VideoRepairWindow);
        Assert.False(splash.IsVisible);
        Assert.Equal("BriroNor Video Repair", window.Title);
        Assert.NotNull(window.GetLogicalDescendants().OfType<Sidebar>().Single());

        var vm = (VideoRepairViewModel)window.DataContext!;
        await Until(() => vm.IsDiagnosis ? vm : null);
        Assert.Equal("No damage found", vm.ProblemTitle);
        Assert.Equal(4, vm.Wizard.Steps.Count);
        window.Close();
    }

    [AvaloniaFact]
    public async Task BuyFullVersion_ShowsTheDemoTerms_AndCloses()
    {
        var window = new VideoRepairWindow { DataContext = new VideoRepairViewModel(
            BriroNor.UI.Branding.Load(BriroNor.Tools.VideoRepair.VideoTool.Info),
            new BriroNor.Core.Licensing.TrialCounter("video", Path.Combine(Clips.NewFolder(), "counter"))) };
        window.Show();

        window.GetLogicalDescendants().OfType<Button>().First(b => b.Content as string == "Buy full version")
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        var licence = await Until(() => window.OwnedWindows.OfType<LicenseWindow>().FirstOrDefault());

        var texts = licence.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
        Assert.Contains(BriroNor.Tools.VideoRepair.VideoTool.Info.DemoDescription, texts);
        Assert.Contains("3 of 3 free repairs left.", texts);
        licence.GetLogicalDescendants().OfType<Button>().Single(b => b.Content as string == "Close")
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.False(licence.IsVisible);
        window.Close();
    }

    /// <summary>Runs the dispatcher until <paramref name="find"/> gives something, for up to 5 seconds.</summary>
    private static async Task<T> Until<T>(Func<T?> find) where T : class
    {
        // 100 tries with 50 ms between them give the 5-second limit; RunJobs after each delay runs
        // the queued UI work so that the awaited state can appear.
        for (var i = 0; i < 100; i++)
        {
            if (find() is { } found)
            {
                return found;
            }
            await Task.Delay(50);
            Dispatcher.UIThread.RunJobs();
        }
        // Throwing here fails the test and does not leave it hanging.
        throw new TimeoutException();
    }
}
