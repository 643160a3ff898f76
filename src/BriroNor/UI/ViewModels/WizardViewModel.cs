using CommunityToolkit.Mvvm.ComponentModel;

namespace BriroNor.UI.ViewModels;

/// <summary>The steps of a tool, one of them current.</summary>
public sealed partial class WizardViewModel : ObservableObject
{
    public WizardViewModel(IReadOnlyList<string> names)
    {
        Steps = names.Select((n, i) => new WizardStep(i + 1, n, $"Step {i + 1} of {names.Count} · {n}")).ToList();
        CurrentStep = Steps[0];
    }

    public IReadOnlyList<WizardStep> Steps { get; }

    [ObservableProperty] private WizardStep _currentStep;

    partial void OnCurrentStepChanged(WizardStep? oldValue, WizardStep newValue)
    {
        if (oldValue != null)
        {
            oldValue.IsCurrent = false;
        }
        newValue.IsCurrent = true;
    }
}

/// <summary>One step: its number from 1, its name, and the label above its screen.</summary>
public sealed partial class WizardStep(int number, string name, string label) : ObservableObject
{
    public int Number { get; } = number;
    public string Name { get; } = name;
    public string Label { get; } = label;

    [ObservableProperty] private bool _isCurrent;
}
