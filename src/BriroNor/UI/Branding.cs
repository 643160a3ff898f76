using Avalonia.Media;

namespace BriroNor.UI;

/// <summary>The product name and colours that a tool's windows are drawn with.</summary>
public sealed class Branding
{
    private Branding(ToolInfo tool) => Tool = tool;

    public ToolInfo Tool { get; }

    /// <summary>
    /// Every window's title and the sidebar heading; the video tool's windows show "BriroNor Video
    /// Repair".
    /// </summary>
    public string FullProductName => "BriroNor " + Tool.Name;

    public Color Page { get; } = Color.FromRgb(0xF5, 0xF7, 0xFA);
    public Color Accent { get; } = Color.FromRgb(0x25, 0x63, 0xEB);
    public Color AccentSoft { get; } = Color.FromRgb(0xE8, 0xEF, 0xFD);
    public Color Ok { get; } = Color.FromRgb(0x05, 0x96, 0x69);
    public Color OkSoft { get; } = Color.FromRgb(0xE3, 0xF7, 0xEE);

    public static Branding Load(ToolInfo tool) => new(tool);
}
