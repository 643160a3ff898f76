namespace BriroNor.Media.Video;

/// <summary>
/// A track to write: the boxes of <paramref name="Track"/> (from the damaged file's index or the
/// reference's), the samples of <paramref name="Table"/>, of which the first <paramref name="Keep"/>
/// are kept, and whether its edit list is kept (made to fit).
/// </summary>
internal sealed record OutTrack(Track Track, SampleTable Table, int Keep, bool Edits);

/// <summary>Writes a new MP4/MOV: ftyp, an mdat with the samples kept, and an index rebuilt for them.</summary>
internal static class Mp4Writer
{
    /// <summary>Writes the file and returns its length in seconds.</summary>
    /// <param name="extras">Whether boxes that describe no track (udta, meta, tref, ...) are copied too.</param>
    public static double Write(Stream src, Stream dst, byte[]? ftyp, Movie movie, List<OutTrack> tracks, bool extras,
        Action<double> progress, CancellationToken ct)
    {
        // The chunks to copy, in the order the source holds them, so sound and picture stay interleaved.
        var copy = new List<(int T, int C, long Offset, long Bytes)>();
        for (int t = 0; t < tracks.Count; t++)
        {
            var (_, table, keep, _) = tracks[t];
            for (int c = 0; c < table.Chunks.Count && table.Chunks[c].First < keep; c++)
            {
                var ch = table.Chunks[c];
                copy.Add((t, c, ch.Offset, table.Bytes(ch.First, Math.Min(ch.Count, keep - ch.First))));
            }
        }
        copy.Sort((a, b) => a.Offset != b.Offset ? a.Offset.CompareTo(b.Offset) : a.T.CompareTo(b.T));
        long total = copy.Sum(x => x.Bytes), pos = (ftyp?.Length ?? 0) + (total > uint.MaxValue - 8 ? 16 : 8);
        var offsets = tracks.Select(o => new long[o.Table.Chunks.Count]).ToArray();
        foreach (var x in copy)
        {
            offsets[x.T][x.C] = pos;
            pos += x.Bytes;
        }

        var w = new BoxWriter();
        w.Bytes(ftyp);
        // An mdat over 4 GB has a 64-bit size.
        w.U32(total > uint.MaxValue - 8 ? 1 : (uint)(total + 8));
        w.Bytes("mdat"u8);
        if (total > uint.MaxValue - 8)
        {
            w.U64((ulong)total + 16);
        }
        dst.Write(w.ToArray());
        var buf = new byte[1 << 20];
        long done = 0;
        foreach (var x in copy)
        {
            src.Position = x.Offset;
            for (long left = x.Bytes; left > 0;)
            {
                ct.ThrowIfCancellationRequested();
                int n = (int)Math.Min(buf.Length, left);
                src.ReadExactly(buf, 0, n);
                dst.Write(buf, 0, n);
                (left, done) = (left - n, done + n);
                progress((double)done / Math.Max(total, 1));
            }
        }

        // The lengths of the tracks: their samples, or their edit lists made to fit them.
        var media = tracks.Select(o => o.Table.Duration(o.Keep)).ToArray();
        var edits = tracks.Select(o => o.Edits
            ? Fit(o.Track.Edits, o.Table.End(o.Keep), o.Track.Timescale, movie.Timescale) : null).ToArray();
        var lengths = tracks.Select((o, t) => edits[t]?.Sum(e => e.Segment)
            ?? Scale(media[t], o.Track.Timescale, movie.Timescale)).ToArray();
        long duration = lengths.Max();

        // The index: the source's boxes, with durations, edit lists and sample tables made to fit.
        // Boxes that would be stale (mvex) are left out; the tracks kept take the place of the first trak.
        w = new BoxWriter();
        bool tracksWritten = false;
        void Rewrite(byte[] d, Box parent, int t)
        {
            foreach (var b in Mp4.Children(d, parent))
            {
                switch (b.Type)
                {
                    case "mvhd" or "mdhd" or "tkhd":
                        // The duration lies 16 (tkhd: 20) bytes into version 0, 24 (tkhd: 28) into version 1.
                        bool v1 = d[b.Payload] == 1;
                        long at = w.Position + b.Header + (v1 ? 24 : 16) + (b.Type == "tkhd" ? 4 : 0);
                        w.Bytes(Mp4.Span(d, b));
                        w.Patch(at, (ulong)(b.Type == "mvhd" ? duration : b.Type == "mdhd" ? media[t] : lengths[t]), v1);
                        break;
                    case "trak":
                        for (int i = 0; i < tracks.Count && !tracksWritten; i++)
                        {
                            w.Begin("trak");
                            Rewrite(tracks[i].Track.Data, tracks[i].Track.Trak, i);
                            w.End();
                        }
                        tracksWritten = true;
                        break;
                    case "edts":
                        WriteEdits(w, edits[t]);
                        break;
                    case "mdia" or "minf":
                        w.Begin(b.Type);
                        Rewrite(d, b, t);
                        w.End();
                        break;
                    case "stbl":
                        WriteStbl(w, tracks[t], offsets[t]);
                        break;
                    case "mvex":
                        break;
                    default:
                        if (extras || parent.Type is "mdia" or "minf")
                        {
                            w.Bytes(Mp4.Span(d, b));
                        }
                        break;
                }
            }
        }
        w.Begin("moov");
        Rewrite(movie.Data, movie.Root, -1);
        w.End();
        dst.Write(w.ToArray());
        return (double)duration / movie.Timescale;
    }

    // The sample description is copied; the other tables are rebuilt for the samples kept, and the
    // ones that would be stale (sdtp, sgpd, sbgp, ...) are left out.
    private static void WriteStbl(BoxWriter w, OutTrack o, long[] offsets)
    {
        var (track, tb, keep, _) = o;
        w.Begin("stbl");
        w.Bytes(Mp4.Span(track.Data, track.Stsd));
        Table(w, "stts", 0, 2, Cut(tb.Stts, keep).SelectMany(r => new[] { r.Count, r.Value }));
        if (tb.Ctts != null && Cut(tb.Ctts, keep) is var ctts && ctts.Any(r => r.Value != 0))
        {
            Table(w, "ctts", ctts.Any(r => r.Value < 0) ? 1 : 0, 2, ctts.SelectMany(r => new[] { r.Count, r.Value }));
        }
        if (tb.Stss != null)
        {
            Table(w, "stss", 0, 1, tb.Stss.Where(n => n <= keep));
        }

        // One stsc entry wherever the number of samples per chunk or the description changes.
        var chunks = tb.Chunks.TakeWhile(c => c.First < keep)
            .Select(c => c with { Count = Math.Min(c.Count, keep - c.First) }).ToList();
        Table(w, "stsc", 0, 3, chunks.SelectMany((c, i) => i > 0 && chunks[i - 1].Count == c.Count && chunks[i - 1].Sdi == c.Sdi
            ? [] : new[] { i + 1, c.Count, c.Sdi }));

        w.Begin("stsz", 0);
        w.U32(tb.Sizes == null ? (uint)tb.ConstSize : 0);
        w.U32((uint)keep);
        foreach (var size in tb.Sizes?.Take(keep) ?? [])
        {
            w.U32((uint)size);
        }
        w.End();

        // co64 only when an offset does not fit in 32 bits.
        bool wide = offsets.Take(chunks.Count).Any(x => x > uint.MaxValue);
        w.Begin(wide ? "co64" : "stco", 0);
        w.U32((uint)chunks.Count);
        foreach (var x in offsets.Take(chunks.Count))
        {
            if (wide)
            {
                w.U64((ulong)x);
            }
            else
            {
                w.U32((uint)x);
            }
        }
        w.End();
        w.End();
    }

    // A full box holding an entry count and entries of 32-bit numbers, perEntry numbers to an entry.
    private static void Table(BoxWriter w, string type, int version, int perEntry, IEnumerable<int> numbers)
    {
        var list = numbers.ToList();
        w.Begin(type, version);
        w.U32((uint)(list.Count / perEntry));
        list.ForEach(n => w.U32((uint)n));
        w.End();
    }

    // The runs of a run-length table (stts, ctts) that cover the first keep samples.
    private static List<(int Count, int Value)> Cut(List<(int Count, int Value)> runs, int keep)
    {
        var r = new List<(int, int)>();
        foreach (var (count, value) in runs.TakeWhile(_ => keep > 0))
        {
            r.Add((Math.Min(count, keep), value));
            keep -= count;
        }
        return r;
    }

    // Makes an edit list fit a track whose presentation now ends at media (in its timescale).
    private static List<Edit>? Fit(List<Edit>? edits, long media, uint scale, uint movieScale)
    {
        var r = new List<Edit>();
        foreach (var e in edits ?? [])
        {
            long left = Scale(media - e.MediaTime, scale, movieScale);
            if (e.MediaTime < 0 || left > 0)
            {
                r.Add(e.MediaTime < 0 ? e : e with { Segment = e.Segment == 0 ? left : Math.Min(e.Segment, left) });
            }
        }
        return r.Any(e => e.MediaTime >= 0) ? r : null;
    }

    private static void WriteEdits(BoxWriter w, List<Edit>? edits)
    {
        if (edits == null)
        {
            return;
        }
        bool v1 = edits.Any(e => e.Segment > uint.MaxValue || e.MediaTime > int.MaxValue);
        w.Begin("edts");
        w.Begin("elst", v1 ? 1 : 0);
        w.U32((uint)edits.Count);
        foreach (var e in edits)
        {
            if (v1)
            {
                w.U64((ulong)e.Segment);
                w.U64((ulong)e.MediaTime);
            }
            else
            {
                w.U32((uint)e.Segment);
                w.U32((uint)(int)e.MediaTime);
            }
            w.U32(e.Rate);
        }
        w.End();
        w.End();
    }

    public static long Scale(long v, uint from, uint to) => (long)((Int128)v * to / from);
}
