namespace BriroNor.Media.Video;

/// <summary>What <see cref="VideoRepairer.Inspect"/> found wrong with a video.</summary>
public enum VideoProblem
{
    /// <summary>The index and every sample it lists are in the file.</summary>
    Intact,

    /// <summary>The index is there but the file ends before some of its samples.</summary>
    Truncated,

    /// <summary>The frames are there but the index (moov) was never written.</summary>
    MissingIndex,

    /// <summary>The file is not an MP4 or MOV video.</summary>
    UnknownFormat,
}
