namespace BriroNor.Media.Video;

/// <summary>Checks and repairs MP4 and MOV videos. The damaged file is only read.</summary>
public static class VideoRepairer
{
    /// <summary>The file extensions that the pickers offer.</summary>
    public static IReadOnlyList<string> Extensions { get; } = [".mp4", ".mov", ".m4v", ".3gp"];

    /// <summary>Reads the file's boxes and tells what is wrong with it.</summary>
    public static VideoDiagnosis Inspect(string path) => throw new NotImplementedException();

    /// <summary>Writes a repaired copy of <paramref name="source"/> to <paramref name="output"/>.</summary>
    public static VideoRepairResult Repair(string source, string output, string? reference,
        IProgress<double>? progress, CancellationToken ct, int? maxOutputSeconds = null)
        => throw new NotImplementedException();
}
