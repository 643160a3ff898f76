using CommunityToolkit.Mvvm.ComponentModel;
using BriroNor.Core.Licensing;

namespace BriroNor.UI.ViewModels;

/// <summary>
/// What every tool window shares: the brand, the demo allowance, the steps shown in the sidebar and
/// the demo notice.
/// </summary>
public abstract class ToolShellViewModel : ObservableObject
{
    protected ToolShellViewModel(Branding brand, IReadOnlyList<string> steps, TrialCounter? trial = null)
    {
        Brand = brand;
        Licensing = new LicensingViewModel(brand, trial ?? new TrialCounter(brand.Tool.Id));
        Wizard = new WizardViewModel(steps);
        Licensing.PropertyChanged += (_, _) => UpdateTrialNotice();
        UpdateTrialNotice();
    }

    public Branding Brand { get; }

    public LicensingViewModel Licensing { get; }

    public WizardViewModel Wizard { get; }

    public TrialNoticeViewModel TrialNotice { get; } = new();

    /// <summary>Marks the step at <paramref name="index"/> (from 0) as the current one.</summary>
    protected void HighlightStep(int index) => Wizard.CurrentStep = Wizard.Steps[index];

    private void UpdateTrialNotice()
    {
        TrialNotice.IsVisible = Licensing.IsDemo;
        TrialNotice.Title = Licensing.FreeSavesText;
        TrialNotice.Text = Brand.Tool.DemoDescription;
    }
}

/// <summary>The demo notice of the save screen.</summary>
public sealed partial class TrialNoticeViewModel : ObservableObject
{
    [ObservableProperty] private string _title = "";
    [ObservableProperty] private string _text = "";
    [ObservableProperty] private bool _isVisible;
}
