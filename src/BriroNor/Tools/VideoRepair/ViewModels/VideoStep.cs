namespace BriroNor.Tools.VideoRepair.ViewModels;

/// <summary>The screens of the repair, in the order the user meets them.</summary>
public enum VideoStep
{
    Select,
    Checking,
    Diagnosis,
    Save,
    Working,
    Done,
}
