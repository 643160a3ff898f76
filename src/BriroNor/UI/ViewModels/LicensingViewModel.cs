using CommunityToolkit.Mvvm.ComponentModel;
using BriroNor.Core.Licensing;

namespace BriroNor.UI.ViewModels;

/// <summary>The demo's allowance of free saves, as the windows show it.</summary>
public sealed partial class LicensingViewModel : ObservableObject
{
    /// <summary>The saves that the demo allows.</summary>
    public const int DemoSaves = 3;

    private readonly TrialCounter _trial;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(DemoUsedUp), nameof(FreeSavesText))]
    private int _savesUsed;

    public LicensingViewModel(Branding brand, TrialCounter trial)
    {
        Brand = brand;
        _trial = trial;
        RefreshDemo();
    }

    public Branding Brand { get; }

    /// <summary>This program has no full version to unlock: it always runs as the demo.</summary>
    public bool IsDemo => true;

    public bool DemoUsedUp => IsDemo && SavesUsed >= DemoSaves;

    public string FreeSavesText => DemoUsedUp
        ? $"The {DemoSaves} free repairs are used up."
        : $"{DemoSaves - SavesUsed} of {DemoSaves} free repairs left.";

    /// <summary>Reads the count again, as another window may have saved meanwhile.</summary>
    public void RefreshDemo() => SavesUsed = _trial.Used();

    public void RecordDemoSave() => SavesUsed = _trial.Add();
}
