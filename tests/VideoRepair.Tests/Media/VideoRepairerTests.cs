using System.Buffers.Binary;
using System.Text;
using BriroNor.Media.Video;
using Xunit;

namespace BriroNor.Tests.Media;

/// <summary>
/// The clips are 35 s at 5 fps (175 frames, a key frame every 2 s, no B-frames) with mono AAC
/// (275 frames) between the frames. h264.mp4 and hevc.mov keep their index last, so a prefix of
/// them has no index; h264-faststart.mp4 (the same samples) keeps it first, so a prefix of it is
/// cut short.
/// </summary>
public sealed class VideoRepairerTests : IDisposable
{
    private readonly string _dir = Clips.NewFolder();

    public void Dispose() => Directory.Delete(_dir, true);

    private static string Clip(string name) => Clips.Path(name);

    private static CancellationToken Ct => TestContext.Current.CancellationToken;

    private string Temp(string name) => Path.Combine(_dir, name);

    // Copies the first bytes of a clip, as a recording cut off there would hold them.
    private string Prefix(string clip, int bytes)
    {
        var path = Temp("cut-" + clip);
        File.WriteAllBytes(path, File.ReadAllBytes(Clip(clip))[..bytes]);
        return path;
    }

    private static SampleTable VideoTable(FileStream fs)
    {
        var moov = Mp4.ReadTop(fs)!.First(b => b.Type == "moov");
        return Movie.Parse(Mp4.Read(fs, moov), moov.Header).Tracks.First(t => t.Handler == "vide").Table;
    }

    // The bytes of each picture sample, read through the file's own index.
    private static List<byte[]> VideoSamples(string path, int max = int.MaxValue)
    {
        using var fs = File.OpenRead(path);
        var table = VideoTable(fs);
        var list = new List<byte[]>();
        foreach (var c in table.Chunks)
        {
            fs.Position = c.Offset;
            for (int i = c.First; i < c.First + c.Count && list.Count < max; i++)
            {
                var b = new byte[table.Sizes![i]];
                fs.ReadExactly(b);
                list.Add(b);
            }
        }
        return list;
    }

    private sealed class Recorder(Action<double>? onReport = null) : IProgress<double>
    {
        public List<double> Values { get; } = [];

        public void Report(double value)
        {
            Values.Add(value);
            onReport?.Invoke(value);
        }
    }

    [Theory]
    [InlineData("h264-faststart.mp4", "H.264", 32)]
    [InlineData("hevc.mov", "HEVC", 64)]
    public void Inspect_IntactClip_ReportsItsTracks(string clip, string codec, int size)
    {
        var d = VideoRepairer.Inspect(Clip(clip));

        Assert.Equal((VideoProblem.Intact, true, false), (d.Problem, d.CanRepair, d.NeedsReference));
        Assert.Equal(new FileInfo(Clip(clip)).Length, d.Length);
        Assert.Equal(new TrackSummary("Video", codec, size, size, 35, 175, 175), d.Tracks[0]);
        var a = d.Tracks[1];
        Assert.Equal(("Audio", "AAC", 0, 275L, 275L), (a.Kind, a.Codec, a.Width, a.Frames, a.FramesInFile));
    }

    [Fact]
    public void Inspect_FaststartPrefix_IsTruncated()
    {
        var d = VideoRepairer.Inspect(Prefix("h264-faststart.mp4", 12000));

        Assert.Equal((VideoProblem.Truncated, true, false), (d.Problem, d.CanRepair, d.NeedsReference));
        Assert.Equal("The file ends early: it holds 0:12 of 0:35.", d.Summary);
        Assert.Equal((175L, 58L), (d.Tracks[0].Frames, d.Tracks[0].FramesInFile));
        Assert.InRange(d.Tracks[1].FramesInFile, 1, 274);
    }

    // Cut in the mdat (no moov at all), and in the moov (a moov that runs past the end).
    [Theory]
    [InlineData(12000)]
    [InlineData(22000)]
    public void Inspect_IndexLastPrefix_NeedsReference(int bytes)
    {
        var d = VideoRepairer.Inspect(Prefix("h264.mp4", bytes));

        Assert.Equal((VideoProblem.MissingIndex, true, true), (d.Problem, d.CanRepair, d.NeedsReference));
        Assert.Empty(d.Tracks);
    }

    // Text (a box size past the end and no box type), binary (a type that is not letters), and a
    // well-formed file with neither index nor frames.
    [Theory]
    [InlineData("text")]
    [InlineData("binary")]
    [InlineData("ftyp only")]
    public void Inspect_NoVideo_IsUnknownFormat(string kind)
    {
        var path = Temp("file.mp4");
        File.WriteAllBytes(path, kind switch
        {
            "text" => Encoding.ASCII.GetBytes("Hello, this is a letter and not a video at all.\n"),
            "binary" => [0, 0, 0, 16, 0xFF, 0xD8, 0xFF, 0xE0, 1, 2, 3, 4, 5, 6, 7, 8],
            _ => [0, 0, 0, 16, .. "ftypisom"u8, 0, 0, 2, 0, 0, 0, 0, 8, .. "free"u8],
        });

        var d = VideoRepairer.Inspect(path);

        Assert.Equal((VideoProblem.UnknownFormat, false), (d.Problem, d.CanRepair));
        Assert.NotEmpty(d.Summary);
        Assert.Throws<InvalidDataException>(() => VideoRepairer.Repair(path, Temp("out.mp4"), null, null, Ct));
    }

    [Fact]
    public void Repair_TruncatedFile_KeepsEverySampleItHolds()
    {
        var source = Prefix("h264-faststart.mp4", 12000);
        var before = File.ReadAllBytes(source);
        var held = VideoRepairer.Inspect(source).Tracks;
        var progress = new Recorder();

        var r = VideoRepairer.Repair(source, Temp("out.mp4"), null, progress, Ct);

        var d = VideoRepairer.Inspect(r.OutputPath);
        Assert.Equal(VideoProblem.Intact, d.Problem);
        Assert.Equal(held.Select(t => t.FramesInFile), d.Tracks.Select(t => t.Frames));
        Assert.Equal(d.Tracks, r.Tracks);
        Assert.Equal("The missing end was left out and the video's index rebuilt", r.Method);
        Assert.Equal((11.6, 0.0), (Math.Round(r.Seconds, 3), r.SecondsLeftOut));
        Assert.Equal(VideoSamples(Clip("h264.mp4"), 58), VideoSamples(r.OutputPath));
        // The samples of all tracks stay in the order the source holds them.
        var output = File.ReadAllBytes(r.OutputPath);
        int mdat = output.AsSpan().IndexOf("mdat"u8), sourceMdat = before.AsSpan().IndexOf("mdat"u8);
        int length = (int)BinaryPrimitives.ReadUInt32BigEndian(output.AsSpan(mdat - 4)) - 8;
        Assert.Equal(before[(sourceMdat + 4)..(sourceMdat + 4 + length)], output[(mdat + 4)..(mdat + 4 + length)]);
        Assert.Equal(before, File.ReadAllBytes(source));
        Assert.Equal(1, progress.Values[^1]);
        Assert.Equal(progress.Values.Order(), progress.Values);
    }

    [Fact]
    public void Repair_IntactWithLimit_KeepsTheFirst30Seconds()
    {
        var r = VideoRepairer.Repair(Clip("h264.mp4"), Temp("out.mp4"), null, null, Ct, maxOutputSeconds: 30);

        Assert.Equal("The video had no damage and was copied as it is", r.Method);
        Assert.Equal((30.0, 5.0), (Math.Round(r.Seconds, 3), Math.Round(r.SecondsLeftOut, 3)));
        var d = VideoRepairer.Inspect(r.OutputPath);
        Assert.Equal(VideoProblem.Intact, d.Problem);
        Assert.Equal(150, d.Tracks[0].Frames);
        Assert.InRange(d.Tracks[1].Seconds, 29.9, 30.2);
    }

    [Fact]
    public void Repair_CancelledWhileWriting_LeavesNoFile()
    {
        using var cts = new CancellationTokenSource();
        var output = Temp("out.mp4");

        Assert.ThrowsAny<OperationCanceledException>(() => VideoRepairer.Repair(Clip("h264.mp4"), output, null,
            new Recorder(p => cts.Cancel()), cts.Token));

        Assert.False(File.Exists(output));
    }

    [Fact]
    public void Repair_ExistingOutput_IsNotOverwritten()
    {
        var output = Temp("out.mp4");
        File.WriteAllText(output, "mine");

        Assert.Throws<IOException>(() => VideoRepairer.Repair(Clip("h264.mp4"), output, null, null, Ct));

        Assert.Equal("mine", File.ReadAllText(output));
    }

    [Fact]
    public void Repair_MissingIndexWithoutReference_AsksForOne()
    {
        var e = Assert.Throws<InvalidOperationException>(() =>
            VideoRepairer.Repair(Prefix("h264.mp4", 12000), Temp("out.mp4"), null, null, Ct));

        Assert.Contains("same camera", e.Message);
    }

    // H.264 (two slices a frame, so two NAL units in a row) cut in a frame's second slice, which
    // leaves that frame out; HEVC (one NAL unit a frame between sound chunks) with its whole mdat but
    // a cut-off moov, limited to 30 s.
    [Theory]
    [InlineData("h264.mp4", "h264-faststart.mp4", 5500, null)]
    [InlineData("hevc.mov", "hevc.mov", 21000, 30)]
    public void Repair_MissingIndex_RebuildsTheFramesFromTheReference(string clip, string reference, int bytes, int? limit)
    {
        var progress = new Recorder();
        int found;
        using (var fs = File.OpenRead(Clip(clip)))
        {
            // What the recording holds: the clip's picture samples that lie wholly within the prefix.
            found = VideoTable(fs).InFile(bytes);
        }
        int kept = Math.Min(found, 5 * (limit ?? 999));

        var r = VideoRepairer.Repair(Prefix(clip, bytes), Temp("out" + Path.GetExtension(clip)), Clip(reference), progress,
            Ct, limit);

        Assert.StartsWith($"{found:N0} frames were found", r.Method);
        Assert.Contains("sound", Assert.Single(r.Warnings));
        Assert.Equal(((found - kept) / 5.0, kept / 5.0), (r.SecondsLeftOut, r.Seconds));
        var v = Assert.Single(VideoRepairer.Inspect(r.OutputPath) is { Problem: VideoProblem.Intact } d ? d.Tracks : []);
        Assert.Equal((VideoRepairer.Inspect(Clip(clip)).Tracks[0].Codec, (long)kept), (v.Codec, v.Frames));
        Assert.Equal(VideoSamples(Clip(clip), kept), VideoSamples(r.OutputPath));
        using (FileStream a = File.OpenRead(Clip(clip)), b = File.OpenRead(r.OutputPath))
        {
            // The key frames are marked as the clip's own index marks them.
            Assert.Equal(VideoTable(a).Stss!.Where(n => n <= kept), VideoTable(b).Stss);
        }
        Assert.Contains(0.5, progress.Values);
        Assert.Equal(progress.Values.Order(), progress.Values);
        Assert.Equal(1, progress.Values[^1]);
    }

    [Fact]
    public void Repair_ReferenceNeitherH264NorHevc_IsNotSupported()
    {
        // The same clip with its sample description renamed to MPEG-4 Part 2.
        var reference = Temp("mp4v.mp4");
        File.WriteAllBytes(reference, Encoding.Latin1.GetBytes(
            Encoding.Latin1.GetString(File.ReadAllBytes(Clip("h264-faststart.mp4"))).Replace("avc1", "mp4v")));

        Assert.Throws<NotSupportedException>(() =>
            VideoRepairer.Repair(Prefix("h264.mp4", 12000), Temp("out.mp4"), reference, null, Ct));
    }
}
