namespace BriroNor.Media.Video;

/// <summary>Samples that lie one after another in the file; <c>First</c> is the number of the first, from 0.</summary>
internal readonly record struct Chunk(long Offset, int First, int Count, int Sdi);

/// <summary>One entry of an edit list: its length in the movie's timescale and where it starts in the track's.</summary>
internal readonly record struct Edit(long Segment, long MediaTime, uint Rate);

/// <summary>Where a track's samples lie, how large they are and how long each lasts.</summary>
internal sealed class SampleTable
{
    public readonly List<Chunk> Chunks = [];
    public int[]? Sizes; // null when every sample is ConstSize bytes
    public int ConstSize, Count; // Count: the samples that the index declares
    public readonly List<(int Count, int Value)> Stts = []; // runs of samples with the same duration
    public List<(int Count, int Value)>? Ctts; // runs with the same composition offset
    public List<int>? Stss; // numbers (from 1) of the key samples; null when every sample is one

    /// <summary>Bytes of <paramref name="count"/> samples from <paramref name="first"/> on.</summary>
    public long Bytes(int first, int count)
    {
        long n = Sizes == null ? (long)ConstSize * count : 0;
        for (int i = first; Sizes != null && i < first + count; i++)
        {
            n += Sizes[i];
        }
        return n;
    }

    /// <summary>How many samples, from the first on, lie wholly within the first <paramref name="len"/> bytes of the file.</summary>
    public int InFile(long len)
    {
        int n = 0;
        foreach (var c in Chunks)
        {
            // Samples of one size are counted at once.
            long end = c.Offset, fit = Sizes == null ? Math.Max((len - end) / Math.Max(ConstSize, 1), 0) : 0;
            if (Sizes == null)
            {
                if (fit < c.Count)
                {
                    return n + (int)fit;
                }
                n += c.Count;
                continue;
            }
            for (int i = c.First; i < c.First + c.Count; i++, n++)
            {
                if ((end += Sizes[i]) > len)
                {
                    return n;
                }
            }
        }
        return n;
    }

    /// <summary>Duration of the first <paramref name="n"/> samples, in the track's timescale.</summary>
    public long Duration(int n)
    {
        long t = 0;
        foreach (var (count, delta) in Stts)
        {
            int k = Math.Min(count, n);
            (t, n) = (t + (long)k * delta, n - k);
        }
        return t;
    }

    /// <summary>Where the presentation of the first <paramref name="n"/> samples ends (with their composition offsets).</summary>
    public long End(int n)
    {
        using var offsets = (Ctts ?? []).SelectMany(r => Enumerable.Repeat(r.Value, r.Count)).GetEnumerator();
        long t = 0, end = 0;
        foreach (var (count, delta) in Stts)
        {
            for (int k = 0; k < count && n-- > 0; k++, t += delta)
            {
                end = Math.Max(end, t + delta + (offsets.MoveNext() ? offsets.Current : 0));
            }
        }
        return end;
    }

    /// <summary>How many samples start before <paramref name="time"/> (in the track's timescale).</summary>
    public int CountBefore(long time)
    {
        long n = 0, at = 0;
        foreach (var (count, delta) in Stts)
        {
            long k = at >= time ? 0 : delta <= 0 ? count : Math.Min(count, (time - at + delta - 1) / delta);
            (n, at) = (n + k, at + k * delta);
            if (k < count)
            {
                return (int)Math.Min(n, Count);
            }
        }
        return at < time ? Count : (int)Math.Min(n, Count);
    }

    /// <summary>Reads the sample tables of an stbl box.</summary>
    public static SampleTable Parse(byte[] d, Box stbl)
    {
        var t = new SampleTable();
        Box? Find(string type) => Mp4.Find(d, stbl, type);
        if (Find("stsz") is { } sz)
        {
            t.ConstSize = (int)Mp4.U32(d, sz.Payload + 4);
            t.Count = (int)Math.Min(Mp4.U32(d, sz.Payload + 8), int.MaxValue);
            if (t.ConstSize == 0)
            {
                // stsz has its count 4 bytes later than the other tables.
                t.Sizes = [.. Entries(d, sz with { Start = sz.Start + 4 }, 4).Select(a => (int)Mp4.U32(d, a))];
                t.Count = t.Sizes.Length;
            }
        }
        t.Stts.AddRange(Runs(d, Find("stts")));
        t.Ctts = Find("ctts") is { } ctts ? Runs(d, ctts) : null;
        t.Stss = Find("stss") is { } stss ? [.. Entries(d, stss, 4).Select(a => (int)Mp4.U32(d, a))] : null;
        long[] offsets = Find("co64") is { } co64
            ? [.. Entries(d, co64, 8).Select(a => (long)Mp4.U64(d, a))]
            : [.. Entries(d, Find("stco"), 4).Select(a => (long)Mp4.U32(d, a))];

        // Runs of chunks with the same number of samples (stsc): first chunk (from 1), samples per chunk, description.
        var sc = Entries(d, Find("stsc"), 12).ToList();
        for (int e = 0, sample = 0; e < sc.Count; e++)
        {
            long last = e + 1 < sc.Count ? Mp4.U32(d, sc[e + 1]) - 1L : offsets.Length;
            int perChunk = (int)Math.Min(Mp4.U32(d, sc[e] + 4), int.MaxValue), sdi = (int)Mp4.U32(d, sc[e] + 8);
            for (long c = Math.Max(Mp4.U32(d, sc[e]) - 1L, 0); c < Math.Min(last, offsets.Length) && sample < t.Count; c++)
            {
                int k = Math.Min(perChunk, t.Count - sample);
                t.Chunks.Add(new Chunk(offsets[c], sample, k, sdi));
                sample += k;
            }
        }
        return t;
    }

    /// <summary>Builds the table of a track rebuilt from frames found, each lasting <paramref name="delta"/>.</summary>
    public static SampleTable FromFrames(List<Frame> frames, int delta)
    {
        var t = new SampleTable { Count = frames.Count, Sizes = [.. frames.Select(f => f.Size)], Stss = [] };
        for (int i = 0; i < frames.Count; i++)
        {
            var f = frames[i];
            if (f.Key)
            {
                t.Stss.Add(i + 1);
            }
            // A frame that follows the one before it directly joins its chunk.
            if (i > 0 && frames[i - 1].Offset + frames[i - 1].Size == f.Offset)
            {
                t.Chunks[^1] = t.Chunks[^1] with { Count = t.Chunks[^1].Count + 1 };
            }
            else
            {
                t.Chunks.Add(new Chunk(f.Offset, i, 1, 1));
            }
        }
        t.Stts.Add((frames.Count, delta));
        return t;
    }

    // Where the entries of a table box lie: an entry count (capped to what the box holds), then the entries.
    public static IEnumerable<long> Entries(byte[] d, Box? b, int size)
    {
        if (b is { } x)
        {
            long n = Math.Min(Mp4.U32(d, x.Payload + 4), (x.End - x.Payload - 8) / size);
            for (long i = 0; i < n; i++)
            {
                yield return x.Payload + 8 + i * size;
            }
        }
    }

    private static List<(int, int)> Runs(byte[] d, Box? b) =>
        [.. Entries(d, b, 8).Select(a => ((int)Mp4.U32(d, a), (int)Mp4.U32(d, a + 4)))];
}

/// <summary>One track of an index (trak box) and what it tells.</summary>
internal sealed class Track
{
    public required byte[] Data;
    public required Box Trak, Stsd;
    public Box? Entry; // the first sample description (avc1, mp4a, ...)
    public string Handler = ""; // vide, soun, ...
    public int Width, Height;
    public uint Timescale;
    public long Duration; // as mdhd gives it; 0 when unknown
    public List<Edit>? Edits;
    public required SampleTable Table;

    public string Format => Entry?.Type ?? "";

    /// <summary>Reads a trak box; null when it lacks the boxes that every track has.</summary>
    public static Track? Parse(byte[] d, Box trak)
    {
        var stbl = Mp4.Find(d, trak, "mdia", "minf", "stbl");
        if (Mp4.Find(d, trak, "mdia", "mdhd") is not { } md || Mp4.Find(d, trak, "mdia", "hdlr") is not { } hd
            || stbl is not { } st || Mp4.Find(d, st, "stsd") is not { } sd)
        {
            return null;
        }
        bool v1 = d[md.Payload] == 1;
        // A duration of all ones means unknown.
        ulong raw = v1 ? Mp4.U64(d, md.Payload + 24) : Mp4.U32(d, md.Payload + 16);
        var t = new Track
        {
            Data = d, Trak = trak, Stsd = sd, Table = SampleTable.Parse(d, st), Handler = Mp4.Type(d, hd.Payload + 8),
            Entry = Mp4.Children(d, sd, 8).Select(b => (Box?)b).FirstOrDefault(),
            Timescale = Mp4.U32(d, md.Payload + (v1 ? 20 : 12)),
            Duration = raw >= (v1 ? (ulong)long.MaxValue : uint.MaxValue) ? 0 : (long)raw,
        };
        if (t.Handler == "vide" && t.Entry is { } e && e.End - e.Payload >= 28)
        {
            // The visual sample entry's width and height, or else tkhd's (16.16 fixed point, at its end).
            (t.Width, t.Height) = (Mp4.U16(d, e.Payload + 24), Mp4.U16(d, e.Payload + 26));
            if (t.Width == 0 && Mp4.Find(d, trak, "tkhd") is { } tk)
            {
                (t.Width, t.Height) = ((int)(Mp4.U32(d, tk.End - 8) >> 16), (int)(Mp4.U32(d, tk.End - 4) >> 16));
            }
        }
        if (Mp4.Find(d, trak, "edts", "elst") is { } el)
        {
            bool e1 = d[el.Payload] == 1;
            t.Edits = [.. SampleTable.Entries(d, el, e1 ? 20 : 12).Select(a => e1
                ? new Edit((long)Mp4.U64(d, a), (long)Mp4.U64(d, a + 8), Mp4.U32(d, a + 16))
                : new Edit(Mp4.U32(d, a), (int)Mp4.U32(d, a + 4), Mp4.U32(d, a + 8)))];
        }
        return t.Timescale > 0 ? t : null;
    }
}

/// <summary>A whole index (moov box) held in memory.</summary>
internal sealed class Movie
{
    public required byte[] Data;
    public required Box Root;
    public uint Timescale;
    public readonly List<Track> Tracks = [];

    /// <summary>Reads a moov box, given as its bytes with a header of <paramref name="header"/> bytes.</summary>
    public static Movie Parse(byte[] d, int header)
    {
        var root = new Box("moov", 0, d.Length, header);
        var mvhd = Mp4.Find(d, root, "mvhd") ?? throw new InvalidDataException("The index has no movie header.");
        var m = new Movie { Data = d, Root = root, Timescale = Mp4.U32(d, mvhd.Payload + (d[mvhd.Payload] == 1 ? 20 : 12)) };
        if (m.Timescale == 0)
        {
            throw new InvalidDataException("The index has no timescale.");
        }
        m.Tracks.AddRange(Mp4.Children(d, root).Where(b => b.Type == "trak").Select(b => Track.Parse(d, b)).OfType<Track>());
        return m;
    }
}
