namespace BriroNor.Media.Video;

/// <summary>One track of a video as its index describes it.</summary>
/// <param name="Kind">"Video", "Audio" or a short name for another kind of track.</param>
/// <param name="Codec">"H.264", "HEVC", "AAC", or the sample entry's four letters.</param>
/// <param name="Width">Picture width; 0 for sound.</param>
/// <param name="Height">Picture height; 0 for sound.</param>
/// <param name="Seconds">Length of the track.</param>
/// <param name="Frames">Samples that the index declares.</param>
/// <param name="FramesInFile">Samples whose bytes lie wholly inside the file.</param>
public sealed record TrackSummary(string Kind, string Codec, int Width, int Height, double Seconds,
    long Frames, long FramesInFile);
