/*
 * Builds the left column in code: a bold product name and a list of wizard steps, both bound by
 * path to the inherited data context. The column stays empty until that context offers Brand and
 * Wizard properties. Each step becomes a numbered row whose "current" class follows the step's
 * IsCurrent flag.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using BriroNor.UI.ViewModels;

namespace BriroNor.UI.Views;

/// <summary>
/// The window's left column: the product name and the tool's steps, the current one marked. Its
/// data context is the window's <see cref="ToolShellViewModel"/>.
/// </summary>
public sealed class Sidebar : Border
{
    public Sidebar()
    {
        Background = Brushes.White;
        // The line is drawn on the right edge only, because the thickness below is 1 on that side
        // and 0 on the others.
        BorderBrush = new SolidColorBrush(Color.FromRgb(0xE4, 0xE7, 0xEC));
        BorderThickness = new Thickness(0, 0, 1, 0);
        Padding = new Thickness(24, 32);

        var name = new TextBlock { FontSize = 17, FontWeight = FontWeight.Bold, TextWrapping = TextWrapping.Wrap };
        name.Bind(TextBlock.TextProperty, new Binding("Brand.FullProductName"));

        var steps = new ItemsControl { Margin = new Thickness(0, 28, 0, 0), ItemTemplate = StepTemplate() };
        steps.Bind(ItemsControl.ItemsSourceProperty, new Binding("Wizard.Steps"));

        Child = new StackPanel { Children = { name, steps } };
    }

    /// <summary>A numbered row; the app's styles tint the current one.</summary>
    private static FuncDataTemplate<WizardStep> StepTemplate() =>
        new((_, _) =>
        {
            var number = new TextBlock { Width = 24, Foreground = Brushes.Gray };
            number.Bind(TextBlock.TextProperty, new Binding(nameof(WizardStep.Number)));
            var text = new TextBlock();
            text.Bind(TextBlock.TextProperty, new Binding(nameof(WizardStep.Name)));

            var row = new Border
            {
                Classes = { "step" },
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12, 9),
                Margin = new Thickness(0, 2),
                Child = new StackPanel { Orientation = Orientation.Horizontal, Children = { number, text } },
            };
            // WizardViewModel clears IsCurrent on the old step and sets it on the new one, so this
            // class moves between rows without rebuilding them.
            row.BindClass("current", new Binding(nameof(WizardStep.IsCurrent)), null!);
            return row;
        });
}
