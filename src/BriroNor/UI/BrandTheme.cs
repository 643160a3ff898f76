using Avalonia;
using Avalonia.Media;

namespace BriroNor.UI;

/// <summary>Puts the brand's brushes into the application's resources, where the views look them up
/// by key.</summary>
public static class BrandTheme
{
    public static void Apply(Application app, Branding brand)
    {
        app.Resources["PageBrush"] = new SolidColorBrush(brand.Page);
        app.Resources["AccentBrush"] = new SolidColorBrush(brand.Accent);
        app.Resources["AccentSoftBrush"] = new SolidColorBrush(brand.AccentSoft);
        app.Resources["OkBrush"] = new SolidColorBrush(brand.Ok);
        app.Resources["OkSoftBrush"] = new SolidColorBrush(brand.OkSoft);
    }
}
