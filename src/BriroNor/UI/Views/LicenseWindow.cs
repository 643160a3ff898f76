/*
 * Builds a fixed-width dialog from a LicensingViewModel that shows the product name, the tool's
 * demo description and the free-saves text, with a Close button that dismisses it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using BriroNor.UI.ViewModels;

namespace BriroNor.UI.Views;

/// <summary>A dialog with the demo's terms and the free saves left.</summary>
public sealed class LicenseWindow : Window
{
    public LicenseWindow(LicensingViewModel licensing)
    {
        var brand = licensing.Brand;
        Title = brand.FullProductName;
        Width = 460;
        // The width stays at 460 while the height follows the content, so a longer demo
        // description wraps and makes the window taller, not wider.
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var close = new Button { Classes = { "primary" }, Content = "Close", HorizontalAlignment = HorizontalAlignment.Right };
        close.Click += (_, _) => Close();

        Content = new StackPanel
        {
            Margin = new Thickness(28),
            Spacing = 12,
            Children =
            {
                new TextBlock { Classes = { "h2" }, Text = brand.FullProductName + " · Demo" },
                new TextBlock { Text = brand.Tool.DemoDescription, TextWrapping = TextWrapping.Wrap },
                new TextBlock { Text = licensing.FreeSavesText, FontWeight = FontWeight.SemiBold },
                close,
            },
        };
    }
}
