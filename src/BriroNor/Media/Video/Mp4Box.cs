using System.Buffers.Binary;
using System.Text;

namespace BriroNor.Media.Video;

/// <summary>One box of an MP4 or MOV file: its four letters, where it starts and ends, and its header length.</summary>
internal readonly record struct Box(string Type, long Start, long End, int Header)
{
    public long Payload => Start + Header;
}

/// <summary>Reads boxes (ISO/IEC 14496-12 and QuickTime) from a file or from an index held in memory.</summary>
internal static class Mp4
{
    // The box types that may stand at the top of an MP4 or MOV file; the first box must be one of them.
    private static readonly HashSet<string> TopLevel =
        ["ftyp", "moov", "mdat", "free", "skip", "wide", "uuid", "meta", "pdin", "moof", "mfra", "styp", "sidx", "pnot", "junk"];

    public static ushort U16(byte[] d, long at) => BinaryPrimitives.ReadUInt16BigEndian(d.AsSpan((int)at, 2));

    public static uint U32(byte[] d, long at) => BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan((int)at, 4));

    public static ulong U64(byte[] d, long at) => BinaryPrimitives.ReadUInt64BigEndian(d.AsSpan((int)at, 8));

    public static string Type(byte[] d, long at) => Encoding.Latin1.GetString(d, (int)at, 4);

    /// <summary>The bytes of a box, header included.</summary>
    public static ReadOnlySpan<byte> Span(byte[] d, Box b) => d.AsSpan((int)b.Start, (int)(b.End - b.Start));

    // The box whose header is at d[at], within a parent that ends at limit (size 0: to the end; 1: 64-bit size).
    private static Box Header(byte[] d, int at, long start, long limit)
    {
        long size = U32(d, at);
        int hs = size == 1 && d.Length >= at + 16 ? 16 : 8;
        size = hs == 16 ? (long)Math.Min(U64(d, at + 8), long.MaxValue) : size == 0 ? limit - start : size;
        return new Box(Type(d, at + 4), start, size < hs ? -1 : start + Math.Min(size, long.MaxValue - start), hs);
    }

    /// <summary>
    /// Walks the top-level boxes of a file. Returns null when it does not begin like an MP4 or MOV.
    /// The last box may run past the end of the file (a recording that was cut off).
    /// </summary>
    public static List<Box>? ReadTop(Stream s)
    {
        var list = new List<Box>();
        var h = new byte[16];
        long len = s.Length;
        for (long p = 0; p + 8 <= len;)
        {
            s.Position = p;
            var b = Header(h[..s.ReadAtLeast(h, 8, false)], 0, p, len);
            // A recording stopped before its mdat size was filled in runs to the end of the file.
            b = b.End < 0 && b.Type == "mdat" ? b with { End = len } : b;
            if (b.End < 0 || !b.Type.All(c => c is >= ' ' and <= '~') || (list.Count == 0 && !TopLevel.Contains(b.Type)))
            {
                break;
            }
            list.Add(b);
            p = b.End;
        }
        return list.Count > 0 ? list : null;
    }

    /// <summary>Reads a whole box that lies in the file into memory.</summary>
    public static byte[] Read(Stream s, Box b)
    {
        var d = new byte[b.End - b.Start];
        s.Position = b.Start;
        s.ReadExactly(d);
        return d;
    }

    /// <summary>The boxes inside <paramref name="parent"/>, starting <paramref name="skip"/> bytes into its content.</summary>
    public static IEnumerable<Box> Children(byte[] d, Box parent, int skip = 0)
    {
        for (long p = parent.Payload + skip; p + 8 <= parent.End;)
        {
            var b = Header(d, (int)p, p, parent.End);
            if (b.End < 0 || b.End > parent.End)
            {
                yield break;
            }
            yield return b;
            p = b.End;
        }
    }

    /// <summary>Follows a path of box types down from <paramref name="parent"/>; null when a box is missing.</summary>
    public static Box? Find(byte[] d, Box? parent, params string[] path)
    {
        foreach (var type in path)
        {
            parent = parent is { } p ? Children(d, p).Where(c => c.Type == type).Select(c => (Box?)c).FirstOrDefault() : null;
        }
        return parent;
    }
}

/// <summary>Builds boxes in memory; each box's size is filled in when it is closed.</summary>
internal sealed class BoxWriter
{
    private readonly MemoryStream _m = new();
    private readonly Stack<long> _open = new();

    public long Position => _m.Position;

    /// <summary>Begins a box; a version makes it a full box (with flags 0).</summary>
    public void Begin(string type, int version = -1)
    {
        _open.Push(_m.Position);
        U32(0);
        _m.Write(Encoding.Latin1.GetBytes(type));
        if (version >= 0)
        {
            U32((uint)version << 24);
        }
    }

    public void End()
    {
        long start = _open.Pop();
        Patch(start, (ulong)(_m.Position - start), false);
    }

    public void U32(uint v)
    {
        Span<byte> b = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(b, v);
        _m.Write(b);
    }

    public void U64(ulong v)
    {
        Span<byte> b = stackalloc byte[8];
        BinaryPrimitives.WriteUInt64BigEndian(b, v);
        _m.Write(b);
    }

    public void Bytes(ReadOnlySpan<byte> b) => _m.Write(b);

    /// <summary>Overwrites a 4- or 8-byte number written earlier at <paramref name="at"/>.</summary>
    public void Patch(long at, ulong v, bool wide)
    {
        long end = _m.Position;
        _m.Position = at;
        if (wide)
        {
            U64(v);
        }
        else
        {
            U32((uint)Math.Min(v, uint.MaxValue));
        }
        _m.Position = end;
    }

    public byte[] ToArray() => _m.ToArray();
}
