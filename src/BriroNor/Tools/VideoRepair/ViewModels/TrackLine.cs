namespace BriroNor.Tools.VideoRepair.ViewModels;

/// <summary>One displayed line of the inspection report: a track type plus its details.</summary>
/// <param name="Kind">Track type, padded column, e.g. "video".</param>
/// <param name="Details">Human-readable description of the track.</param>
public sealed record TrackLine(string Kind, string Details);
