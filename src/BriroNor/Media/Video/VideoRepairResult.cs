namespace BriroNor.Media.Video;

/// <summary>What <see cref="VideoRepairer.Repair"/> wrote.</summary>
public sealed record VideoRepairResult
{
    public string OutputPath { get; init; } = "";

    /// <summary>A short sentence, without a final full stop, on how the video was repaired.</summary>
    public string Method { get; init; } = "";

    /// <summary>Length of the repaired video.</summary>
    public double Seconds { get; init; }

    /// <summary>What the source holds past the time limit that was asked for.</summary>
    public double SecondsLeftOut { get; init; }

    /// <summary>The tracks of the repaired video.</summary>
    public IReadOnlyList<TrackSummary> Tracks { get; init; } = [];

    /// <summary>What the user should know of that was left out.</summary>
    public IReadOnlyList<string> Warnings { get; init; } = [];
}
