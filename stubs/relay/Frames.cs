// Stand-in for the networking service's wire framing, shared by the relay and the networking stand-in's client:
// a 4-byte little-endian length, then the payload.
using System;
using System.IO;

internal static class Frames
{
    /// <summary>A whole frame: the length, the message type, then what fill writes.</summary>
    internal static byte[] Build(byte type, Action<BinaryWriter> fill)
    {
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        w.Write(0);
        w.Write(type);
        fill(w);
        w.Flush();
        byte[] frame = ms.ToArray();
        BitConverter.GetBytes(frame.Length - 4).CopyTo(frame, 0);
        return frame;
    }

    /// <summary>One frame's payload, or null at the end of the stream.</summary>
    internal static byte[] Read(Stream s)
    {
        byte[] head = ReadExactly(s, 4);
        if (head == null)
        {
            return null;
        }
        int len = BitConverter.ToInt32(head, 0);
        if (len <= 0 || len > 64 << 20)
        {
            throw new InvalidDataException("bad frame length " + len);
        }
        return ReadExactly(s, len) ?? throw new EndOfStreamException();
    }

    private static byte[] ReadExactly(Stream s, int n)
    {
        var buf = new byte[n];
        int got = 0;
        while (got < n)
        {
            int k = s.Read(buf, got, n - got);
            if (k <= 0)
            {
                return null;
            }
            got += k;
        }
        return buf;
    }
}
