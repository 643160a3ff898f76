namespace BriroNor.Media.Video;

/// <summary>What <see cref="VideoRepairer.Inspect"/> found in a file.</summary>
public sealed record VideoDiagnosis
{
    /// <summary>The file's size in bytes.</summary>
    public long Length { get; init; }

    public VideoProblem Problem { get; init; }

    /// <summary>False when the file is not an MP4 or MOV video.</summary>
    public bool CanRepair { get; init; }

    /// <summary>True when a working video from the same camera is needed to rebuild the index.</summary>
    public bool NeedsReference { get; init; }

    /// <summary>A plain sentence or two on what was found.</summary>
    public string Summary { get; init; } = "";

    public IReadOnlyList<TrackSummary> Tracks { get; init; } = [];
}
