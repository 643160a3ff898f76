/*
 * Builds the Avalonia data template that draws each TrackLine as one horizontal row, with both
 * text blocks bound by name to the row's data context so that each item fills its own row.
 */
namespace BriroNor.Tools.VideoRepair.Views;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using BriroNor.Tools.VideoRepair.ViewModels;

public partial class VideoRepairWindow : Window
{
    /// <summary>
    ///     Row template for a <see cref="TrackLine"/>: a fixed-width, semi-bold kind
    ///     column followed by the muted details text.
    /// </summary>
    private static FuncDataTemplate<TrackLine> CreateTrackLineTemplate() =>
        new((_, _) =>
        {
            // The fixed width of 56 lines up the details column across rows, whatever the length
            // of each kind text.
            var kind = new TextBlock { FontWeight = FontWeight.SemiBold, Width = 56 };
            // Using nameof keeps the binding path matched to the record property if it is renamed.
            kind.Bind(TextBlock.TextProperty, new Binding(nameof(TrackLine.Kind)));

            var details = new TextBlock();
            details.Bind(TextBlock.TextProperty, new Binding(nameof(TrackLine.Details)));
            details.Classes.Add("muted");

            // The top and bottom margins of 2 add a small gap between stacked rows.
            return new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                Margin = new Thickness(0, 2, 0, 2),
                Children = { kind, details },
            };
        });
}
