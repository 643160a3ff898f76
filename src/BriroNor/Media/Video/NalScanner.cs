namespace BriroNor.Media.Video;

/// <summary>A picture found in a recording without an index: where its bytes lie and whether it is a key frame.</summary>
internal readonly record struct Frame(long Offset, int Size, bool Key);

/// <summary>
/// How the reference stores its pictures: the size of the NAL length fields, the codec, the
/// longest NAL unit and the most other bytes (sound) between two pictures to expect, the NAL headers
/// seen (H.264: the header byte; HEVC: its second byte, layer and temporal id), and the slice types
/// and picture parameter set ids (0x10000 + id) of its slices.
/// </summary>
internal sealed record NalFormat(int LengthSize, bool Hevc, long MaxLength, long MaxGap, HashSet<int> Headers,
    HashSet<int> Slices)
{
    /// <summary>Learns the format from the reference's picture track.</summary>
    public static NalFormat Learn(Stream s, SampleTable t, int lengthSize, bool hevc)
    {
        var (headers, slices, b) = (new HashSet<int>(), new HashSet<int>(), new byte[lengthSize + 18]);
        long largest = t.ConstSize, gap = 0, last = -1;
        foreach (var c in t.Chunks.OrderBy(c => c.Offset))
        {
            long end = c.Offset + t.Bytes(c.First, c.Count);
            for (int i = c.First; t.Sizes != null && i < c.First + c.Count; i++)
            {
                largest = Math.Max(largest, t.Sizes[i]);
            }
            gap = last < 0 ? 0 : Math.Max(gap, c.Offset - last);
            last = end;
            // The NAL units of the first 300 pictures, one after another.
            for (long p = c.Offset; c.First < 300 && p + lengthSize + 2 <= Math.Min(end, s.Length);)
            {
                int got = (int)Math.Min(b.Length, Math.Min(end, s.Length) - p);
                s.Position = p;
                s.ReadExactly(b, 0, got);
                long len = 0;
                for (int k = 0; k < lengthSize; k++)
                {
                    len = len << 8 | b[k];
                }
                int h = hevc ? 2 : 1, type = hevc ? b[lengthSize] >> 1 & 63 : b[lengthSize] & 31;
                headers.Add(b[lengthSize + h - 1]);
                int size = (int)Math.Min(len - h, got - lengthSize - h);
                if ((hevc ? type < 32 : type is 1 or 5)
                    && ReadSlice(i => b[lengthSize + h + i], size, hevc, type, out int st, out int pps))
                {
                    slices.UnionWith(st < 0 ? [0x10000 | pps] : [st, 0x10000 | pps]);
                }
                p += lengthSize + len;
            }
        }
        // A recording may hold larger pictures, and a little more sound between them, than the reference.
        return new NalFormat(lengthSize, hevc, Math.Max(1 << 20, 4 * largest), 2 * gap + 1024, headers, slices);
    }

    /// <summary>
    /// Reads the start of a slice header from the bytes after the NAL header: slice_type (-1 when
    /// it is not read: an HEVC slice that is not its picture's first) and the picture parameter set id.
    /// </summary>
    public static bool ReadSlice(Func<int, int> at, int limit, bool hevc, int type, out int sliceType, out int pps)
    {
        int bit = 0;
        int Bit() => bit / 8 < limit ? at(bit / 8) >> (7 - bit++ % 8) & 1 : -1;
        int Ue()
        {
            int zeros = 0, b, v = 0;
            while ((b = Bit()) == 0 && zeros < 20)
            {
                zeros++;
            }
            for (int i = 0; i < zeros && b == 1; i++)
            {
                v = v << 1 | Bit();
            }
            return b == 1 && v >= 0 ? (1 << zeros) - 1 + v : -1;
        }
        if (hevc)
        {
            // first_slice_segment_in_pic_flag, no_output_of_prior_pics_flag (IRAP), slice_pic_parameter_set_id, slice_type.
            int first = Bit();
            if (type >= 16)
            {
                Bit();
            }
            pps = Ue();
            sliceType = first == 1 ? Ue() : -1;
            return first >= 0 && pps is >= 0 and < 64 && sliceType is >= -1 and <= 2;
        }
        // first_mb_in_slice, slice_type, pic_parameter_set_id.
        int mb = Ue();
        sliceType = Ue();
        pps = Ue();
        return mb >= 0 && sliceType is >= 0 and <= 9 && pps is >= 0 and < 256;
    }
}

/// <summary>
/// Finds the length-prefixed H.264 or HEVC NAL units in a recording's mdat and groups them into
/// frames. Bytes that are not video (sound chunks between the frames) are passed over.
/// </summary>
internal sealed class NalScanner
{
    private readonly Stream _s;
    private readonly long _start, _end;
    private readonly int _n, _h;
    private readonly NalFormat _f;
    private readonly Action<double> _progress;
    private readonly CancellationToken _ct;
    private readonly byte[] _buf = new byte[1 << 16];
    private long _bufStart = -1, _report;
    private int _bufLen;

    // The frame being gathered: where it starts (-1: none) and ends, its slices (and the last
    // frame's), and whether it has a key picture.
    private readonly List<Frame> _frames = [];
    private long _fStart = -1, _fEnd;
    private int _slices, _lastSlices;
    private bool _key;

    private NalScanner(Stream s, long start, long end, NalFormat f, Action<double> progress, CancellationToken ct)
    {
        (_s, _start, _end, _f, _n, _h, _progress, _ct) = (s, start, end, f, f.LengthSize, f.Hevc ? 2 : 1, progress, ct);
    }

    /// <summary>
    /// Scans <paramref name="start"/> to <paramref name="end"/>. <paramref name="skipped"/> tells
    /// whether bytes between frames were passed over. Frames before the first key frame are left out.
    /// </summary>
    public static List<Frame> Scan(Stream s, long start, long end, NalFormat f, Action<double> progress,
        CancellationToken ct, out bool skipped)
    {
        var x = new NalScanner(s, start, end, f, progress, ct);
        skipped = x.Run();
        int first = x._frames.FindIndex(fr => fr.Key);
        return first < 0 ? [] : x._frames[first..];
    }

    private bool Run()
    {
        long p = FindSync(_start), lost = -1;
        bool sync = false, skipped = false;
        while (p < _end)
        {
            int t = Nal(p, out long q);
            if (t < 0 || q > _end)
            {
                (lost, sync, p) = (p, false, FindSync(p + 1));
                continue;
            }
            if (!sync)
            {
                // Back in step after a gap: the frame before it is whole.
                skipped |= p != _start;
                Close();
                sync = true;
            }
            long next = q;
            if (!Follows(q))
            {
                // Other bytes follow. The frames go on near (past a sound chunk), or else this NAL
                // unit counts only when they do not go on inside it.
                next = Near(q, 1);
                if (next < 0 && (next = FindSync(p + 1)) < q)
                {
                    (lost, sync, p) = (p, false, next);
                    continue;
                }
                (lost, sync) = (q, false);
            }
            Add(p, t, q);
            p = next;
        }
        // A frame cut off by the end of the file is left out: the bytes right after it may continue
        // it, or it ends with the file but has fewer slices than the frame before it.
        if (sync ? _slices < _lastSlices : lost == _fEnd && MayContinue(lost))
        {
            _fStart = -1;
        }
        Close();
        _progress(1);
        return skipped;
    }

    // Adds the NAL unit at p (type t, ending at q) to the frame, starting a new frame where a picture begins.
    private void Add(long p, int t, long q)
    {
        if (_fStart >= 0 && _slices > 0 && Starts(p, t))
        {
            Close();
        }
        if (_fStart < 0)
        {
            (_fStart, _slices, _key) = (p, 0, false);
        }
        if (IsSlice(t))
        {
            _slices++;
            _key |= _f.Hevc ? t >= 16 : t == 5;
        }
        _fEnd = q;
    }

    private void Close()
    {
        if (_fStart >= 0 && _slices > 0)
        {
            _frames.Add(new Frame(_fStart, (int)(_fEnd - _fStart), _key));
            _lastSlices = _slices;
        }
        _fStart = -1;
    }

    // Where the frames go on (see Begins) within the bytes that may lie between two pictures after
    // q: -1 when they do not; the end, or a NAL unit cut off by it, when that comes first.
    private long Near(long q, int depth)
    {
        for (long i = q; i <= q + _f.MaxGap; i++)
        {
            if (i >= _end || Begins(i, depth) || (Nal(i, out long e) >= 0 && e > _end))
            {
                return Math.Min(i, _end);
            }
        }
        return -1;
    }

    // The first place from p on where the frames go on, checked two pictures further (after
    // damage, or at the start); the end when there is none.
    private long FindSync(long p)
    {
        for (; p < _end && !Begins(p, 2); p++)
        {
        }
        return Math.Min(p, _end);
    }

    // Whether the frames may go on at p. At depth -1 any valid NAL unit will do; else two in a row,
    // or the first slice of a picture standing alone (between sound chunks) after which the frames
    // go on near, checked at one depth less.
    private bool Begins(long p, int depth)
    {
        int t = Nal(p, out long q);
        return t >= 0 && (depth < 0
            || (q <= _end && (Follows(q) || (IsSlice(t) && Starts(p, t) && Near(q, depth - 1) >= 0))));
    }

    // Whether a NAL unit (possibly cut off by the end of the file) or the end itself follows at q.
    private bool Follows(long q) => q == _end || Nal(q, out _) >= 0;

    // Whether the bytes at p, cut off by the end of the file, may be a NAL unit of the frame before them.
    private bool MayContinue(long p) => p < _end && (p + _n + _h > _end
        ? _n < 4 || At(p) == 0
        : Nal(p, out _) is >= 0 and var t && !Starts(p, t));

    private bool IsSlice(int t) => _f.Hevc ? t < 32 : t is 1 or 5;

    // Whether the NAL unit at p begins a new picture: an access unit delimiter, a parameter set, a
    // prefix SEI, or the first slice of a picture (first_mb_in_slice 0 / first_slice_segment_in_pic_flag).
    private bool Starts(long p, int t) => IsSlice(t)
        ? p + _n + _h < _end && (At(p + _n + _h) & 0x80) != 0
        : _f.Hevc ? t is >= 32 and <= 35 or 39 : t is >= 6 and <= 9;

    // The type of the NAL unit whose length field starts at p, or -1 when none can start there; q is
    // where it ends, which may lie past the end of the scan.
    private int Nal(long p, out long q)
    {
        q = 0;
        if (p + _n + _h > _end)
        {
            return -1;
        }
        // Every megabyte: a look at the token and a progress report.
        if (p >= _report)
        {
            _ct.ThrowIfCancellationRequested();
            _progress((double)(p - _start) / (_end - _start));
            _report = p + (1 << 20);
        }
        // With 4-byte lengths and units under 16 MB, the first byte is 0: most places end here.
        if (_n == 4 && _f.MaxLength < 1 << 24 && At(p) != 0)
        {
            return -1;
        }
        long len = 0;
        for (int i = 0; i < _n; i++)
        {
            len = len << 8 | (uint)At(p + i);
        }
        int b = At(p + _n), t;
        if (len > _f.MaxLength || !_f.Headers.Contains(_f.Hevc ? At(p + _n + 1) : b))
        {
            return -1;
        }
        if (_f.Hevc)
        {
            // forbidden_zero_bit 0, nuh_layer_id 0, nuh_temporal_id_plus1 > 0, and a type in use.
            int b1 = At(p + _n + 1);
            t = b >> 1 & 63;
            if ((b & 0x81) != 0 || (b1 & 0xF8) != 0 || (b1 & 7) == 0
                || !(t <= 9 || t is >= 16 and <= 21 || t is >= 32 and <= 40))
            {
                return -1;
            }
        }
        else
        {
            // forbidden_zero_bit 0, a type in use, and the nal_ref_idc the standard requires of it.
            t = b & 31;
            bool referenced = (b & 0x60) != 0;
            if ((b & 0x80) != 0 || t is 0 or 2 or 3 or 4 or > 12 || (t is 5 or 7 or 8 && !referenced)
                || (t is 6 or >= 9 && referenced))
            {
                return -1;
            }
        }
        q = p + _n + len;
        if (len < _h + (IsSlice(t) ? 1 : 0))
        {
            return -1;
        }
        // A slice must use a slice type and picture parameter set that the reference's slices use
        // (unless the end of the file cuts its header off).
        long at = p + _n + _h, size = Math.Min(16, len - _h);
        return !IsSlice(t) || _end - at < size || (NalFormat.ReadSlice(i => At(at + i), (int)size, _f.Hevc, t,
            out int st, out int pps) && (st < 0 || _f.Slices.Contains(st)) && _f.Slices.Contains(0x10000 | pps)) ? t : -1;
    }

    private int At(long p)
    {
        if (p < _bufStart || p >= _bufStart + _bufLen)
        {
            _s.Position = _bufStart = p;
            _bufLen = (int)Math.Min(_buf.Length, _end - p);
            _s.ReadExactly(_buf, 0, _bufLen);
        }
        return _buf[p - _bufStart];
    }
}
