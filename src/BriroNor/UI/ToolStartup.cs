using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace BriroNor.UI;

/// <summary>Starts a tool: a short splash with the product name, then the tool's window.</summary>
public static class ToolStartup
{
    private static readonly TimeSpan SplashTime = TimeSpan.FromSeconds(1.2);

    public static void ShowWithSplash(IClassicDesktopStyleApplicationLifetime desktop, Branding brand, Window window)
    {
        window.Title = brand.FullProductName;
        var splash = new Window
        {
            Title = brand.FullProductName,
            Width = 420,
            Height = 200,
            WindowDecorations = WindowDecorations.None,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            ShowInTaskbar = false,
            Background = new SolidColorBrush(brand.Accent),
            Content = new TextBlock
            {
                Text = brand.FullProductName,
                Foreground = Brushes.White,
                FontSize = 24,
                FontWeight = FontWeight.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
        splash.Show();

        DispatcherTimer.RunOnce(() =>
        {
            // The window is shown before the splash closes, so the application never runs
            // without a window and does not shut down.
            desktop.MainWindow = window;
            window.Show();
            splash.Close();
        }, SplashTime);
    }
}
