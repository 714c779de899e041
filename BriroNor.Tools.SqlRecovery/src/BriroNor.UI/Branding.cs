/*
 * Holds one tool's product name and a fixed set of colours that BrandTheme copies into application
 * resources.
 */
using Avalonia.Media;

namespace BriroNor.UI;

/// <summary>The maker's brand for one tool: the product name and the colours.</summary>
public sealed class Branding
{
    /// <summary>
    /// The constructor is private, so Load is the only way to get a Branding.
    /// </summary>
    private Branding(ToolInfo tool) => Tool = tool;

    public ToolInfo Tool { get; }
    public string FullProductName => $"BriroNor {Tool.Name}";

    public Color Page { get; } = Color.Parse("#F6F7F9");
    public Color Accent { get; } = Color.Parse("#1F5FD1");
    public Color AccentSoft { get; } = Color.Parse("#E8EFFC");
    public Color Ok { get; } = Color.Parse("#12805C");
    public Color OkSoft { get; } = Color.Parse("#E3F5EC");

    public static Branding Load(ToolInfo tool) => new(tool);
}
