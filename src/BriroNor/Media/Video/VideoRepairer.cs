using BriroNor.UI;

namespace BriroNor.Media.Video;

/// <summary>Checks and repairs MP4 and MOV videos. The damaged file is only read.</summary>
public static class VideoRepairer
{
    /// <summary>The file extensions that the pickers offer.</summary>
    public static IReadOnlyList<string> Extensions { get; } = [".mp4", ".mov", ".m4v", ".3gp"];

    /// <summary>Reads the file's boxes and tells what is wrong with it.</summary>
    public static VideoDiagnosis Inspect(string path)
    {
        using var fs = Open(path);
        var f = Analyze(fs);
        return new VideoDiagnosis
        {
            Length = f.Length,
            Problem = f.Problem,
            CanRepair = f.Problem != VideoProblem.UnknownFormat,
            NeedsReference = f.Problem == VideoProblem.MissingIndex,
            Summary = f.Summary,
            Tracks = f.Tracks,
        };
    }

    /// <summary>Writes a repaired copy of <paramref name="source"/> to <paramref name="output"/>.</summary>
    /// <param name="reference">A video that plays, from the same camera; needed when the index is missing.</param>
    /// <param name="progress">Reports 0 to 1; with a reference, finding the frames is the first half.</param>
    /// <param name="maxOutputSeconds">When set, only the samples that start before this time are kept.</param>
    public static VideoRepairResult Repair(string source, string output, string? reference,
        IProgress<double>? progress, CancellationToken ct, int? maxOutputSeconds = null)
    {
        ct.ThrowIfCancellationRequested();
        using var src = Open(source);
        var found = Analyze(src);
        byte[]? ftyp = found.Ftyp;
        var tracks = new List<OutTrack>();
        var warnings = new List<string>();
        double leftOut = 0, from = 0;
        string method;
        Movie movie;

        if (found.Problem == VideoProblem.UnknownFormat)
        {
            throw new InvalidDataException("The file is not an MP4 or MOV video.");
        }
        if (found.Movie is { } mv)
        {
            // The index is there: keep every sample that lies wholly in the file, up to the time limit.
            movie = mv;
            bool hasVideo = mv.Tracks.Any(t => t.Handler == "vide");
            foreach (var t in mv.Tracks)
            {
                int held = t.Table.InFile(found.Length);
                int keep = Limit(t.Table, t.Timescale, held, maxOutputSeconds);
                // What was left out for the limit is told by the picture (or else the longest track).
                if (!hasVideo || t.Handler == "vide")
                {
                    leftOut = Math.Max(leftOut, (double)(t.Table.Duration(held) - t.Table.Duration(keep)) / t.Timescale);
                }
                if (keep > 0)
                {
                    tracks.Add(new OutTrack(t, t.Table, keep, true));
                }
            }
            if (tracks.Count == 0)
            {
                throw new InvalidDataException("None of the video's frames are in the file.");
            }
            method = found.Problem == VideoProblem.Intact
                ? "The video had no damage and was copied as it is"
                : "The missing end was left out and the video's index rebuilt";
        }
        else
        {
            if (reference == null)
            {
                throw new InvalidOperationException(
                    "The video's index is missing. To rebuild it, a video that plays, recorded with the same camera, is needed.");
            }
            var (video, refFtyp, refMovie, format, delta) = Model(reference);
            var frames = NalScanner.Scan(src, found.ScanStart, found.ScanEnd, format, Stage(progress, 0, 0.5), ct,
                out bool skipped);
            if (frames.Count == 0)
            {
                throw new InvalidDataException(
                    "No frames that match the working video were found. Choose a video recorded with the same camera and settings.");
            }
            var table = SampleTable.FromFrames(frames, delta);
            int keep = Limit(table, video.Timescale, frames.Count, maxOutputSeconds);
            leftOut = (double)(frames.Count - keep) * delta / video.Timescale;
            tracks.Add(new OutTrack(video, table, keep, false));
            (ftyp, movie, from) = (refFtyp, refMovie, 0.5);
            method = $"{frames.Count:N0} frames were found and the video's index rebuilt";
            if (skipped)
            {
                warnings.Add("The sound could not be recovered; the repaired video has no sound.");
            }
        }

        // A new file only: an existing one is never overwritten, and a failed one is not left behind.
        double seconds;
        var dst = new FileStream(output, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 16);
        try
        {
            using (dst)
            {
                seconds = Mp4Writer.Write(src, dst, ftyp, movie, tracks, found.Movie != null, Stage(progress, from, 1), ct);
            }
        }
        catch
        {
            try
            {
                File.Delete(output);
            }
            catch (IOException)
            {
            }
            throw;
        }
        progress?.Report(1);
        return new VideoRepairResult
        {
            OutputPath = output,
            Method = method,
            Seconds = seconds,
            SecondsLeftOut = leftOut,
            Tracks = Inspect(output).Tracks,
            Warnings = warnings,
        };
    }

    // What Inspect found, with what Repair needs of it.
    private sealed record Found(long Length, VideoProblem Problem, string Summary, List<TrackSummary> Tracks,
        Movie? Movie = null, byte[]? Ftyp = null, long ScanStart = 0, long ScanEnd = 0);

    private static FileStream Open(string path) =>
        new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1 << 16);

    private static Found Analyze(FileStream fs)
    {
        long len = fs.Length;
        var top = Mp4.ReadTop(fs);
        if (top == null)
        {
            return new Found(len, VideoProblem.UnknownFormat, "The file is not an MP4 or MOV video.", []);
        }
        Box? First(string type) => top.Where(b => b.Type == type).Select(b => (Box?)b).FirstOrDefault();
        byte[]? ftyp = First("ftyp") is { } f && f.End <= len && f.End - f.Start < 4096 ? Mp4.Read(fs, f) : null;

        // A moov that is cut off, damaged or without tracks is as good as none.
        Movie? movie = null;
        if (First("moov") is { } m && m.End <= len && m.End - m.Start < 1 << 30)
        {
            try
            {
                movie = Movie.Parse(Mp4.Read(fs, m), m.Header);
            }
            catch (Exception e) when (e is ArgumentException or IndexOutOfRangeException or InvalidDataException
                or OverflowException)
            {
            }
        }
        if (movie is { Tracks.Count: > 0 })
        {
            var tracks = movie.Tracks.Select(t => Summarize(t, len)).ToList();
            int cut = tracks.FindIndex(t => t.FramesInFile < t.Frames && t.Kind == "Video");
            cut = cut < 0 ? tracks.FindIndex(t => t.FramesInFile < t.Frames) : cut;
            if (cut < 0)
            {
                return new Found(len, VideoProblem.Intact, "The video's index and all its frames are in the file.",
                    tracks, movie, ftyp);
            }
            var c = movie.Tracks[cut];
            double held = (double)c.Table.Duration((int)tracks[cut].FramesInFile) / c.Timescale;
            return new Found(len, VideoProblem.Truncated,
                $"The file ends early: it holds {Format.Duration(TimeSpan.FromSeconds(held))} of {Format.Duration(TimeSpan.FromSeconds(tracks[cut].Seconds))}.",
                tracks, movie, ftyp);
        }
        var mdats = top.Where(b => b.Type == "mdat").ToList();
        if (mdats.Count > 0 && Math.Min(len, mdats[^1].End) > mdats[0].Payload)
        {
            return new Found(len, VideoProblem.MissingIndex,
                "The recording stopped before its index was written. A video that plays, recorded with the same camera, is needed to rebuild it.",
                [], null, ftyp, mdats[0].Payload, Math.Min(len, mdats[^1].End));
        }
        return new Found(len, VideoProblem.UnknownFormat, "The file holds neither the index nor the frames of a video.", []);
    }

    private static TrackSummary Summarize(Track t, long len)
    {
        string kind = t.Handler switch
        {
            "vide" => "Video",
            "soun" => "Audio",
            "text" or "sbtl" or "subt" or "clcp" => "Text",
            "tmcd" => "Timecode",
            "meta" => "Data",
            var h => h.Trim(),
        };
        long duration = t.Duration > 0 ? t.Duration : t.Table.Duration(t.Table.Count);
        return new TrackSummary(kind, Codec(t.Format), t.Width, t.Height, (double)duration / t.Timescale,
            t.Table.Count, t.Table.InFile(len));
    }

    private static string Codec(string format) => format switch
    {
        "avc1" or "avc3" => "H.264",
        "hvc1" or "hev1" => "HEVC",
        "mp4a" => "AAC",
        var f => f.Trim(),
    };

    // From the working video: its picture track, ftyp and index, how it stores its NAL units, and the frame duration.
    private static (Track Video, byte[]? Ftyp, Movie Movie, NalFormat Format, int Delta) Model(string reference)
    {
        using var fs = Open(reference);
        var f = Analyze(fs);
        var movie = f.Movie ?? throw new InvalidDataException("The working video has no index to take the settings from.");
        var video = movie.Tracks.FirstOrDefault(t => t.Handler == "vide")
            ?? throw new InvalidDataException("The working video has no picture.");
        bool hevc = video.Format is "hvc1" or "hev1";
        if (!hevc && video.Format is not ("avc1" or "avc3"))
        {
            throw new NotSupportedException(
                $"The working video is stored as {Codec(video.Format)}. Only a video stored as H.264 or HEVC can serve to rebuild the index.");
        }
        var d = video.Data;
        // avcC holds lengthSizeMinusOne in its 5th byte, hvcC in its 22nd.
        var config = video.Entry is { } e
            ? Mp4.Children(d, e, 78).Where(b => b.Type == (hevc ? "hvcC" : "avcC")).Select(b => (Box?)b).FirstOrDefault()
            : null;
        var delta = video.Table.Stts.GroupBy(r => r.Value).MaxBy(g => g.Sum(r => (long)r.Count))?.Key ?? 0;
        if (config is not { } c || c.End - c.Payload < (hevc ? 22 : 5) || delta <= 0)
        {
            throw new InvalidDataException("The working video's picture settings could not be read.");
        }
        int lengthSize = (d[c.Payload + (hevc ? 21 : 4)] & 3) + 1;
        return (video, f.Ftyp, movie, NalFormat.Learn(fs, video.Table, lengthSize, hevc), delta);
    }

    // How many of the first held samples start before the time limit.
    private static int Limit(SampleTable t, uint scale, int held, int? seconds) =>
        seconds is { } s ? Math.Min(held, t.CountBefore((long)s * scale)) : held;

    // Maps a stage's own progress, 0 to 1, onto from..to of the whole, reporting every half percent and the stage's end.
    private static Action<double> Stage(IProgress<double>? progress, double from, double to)
    {
        double last = -1;
        return f =>
        {
            double v = from + (to - from) * f;
            if (progress != null && (v - last >= 0.005 || f >= 1))
            {
                last = v;
                progress.Report(v);
            }
        };
    }
}
