using Avalonia;
using Avalonia.Media;

namespace BriroNor.UI;

/// <summary>Puts a brand's colours into the application's resources, where the windows look them up.</summary>
public static class BrandTheme
{
    public static void Apply(Application app, Branding brand)
    {
        app.Name = brand.FullProductName;
        // The key strings are the names the windows look up; renaming one here alone leaves that
        // lookup unmatched.
        app.Resources["PageBrush"] = new SolidColorBrush(brand.Page);
        app.Resources["AccentBrush"] = new SolidColorBrush(brand.Accent);
        app.Resources["AccentSoftBrush"] = new SolidColorBrush(brand.AccentSoft);
        app.Resources["OkBrush"] = new SolidColorBrush(brand.Ok);
        app.Resources["OkSoftBrush"] = new SolidColorBrush(brand.OkSoft);
    }
}
