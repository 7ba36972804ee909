// Stand-in for the AI service's form reader: splits a multipart/form-data body (the speech to text
// upload: a "model" field and a "file" part) into its parts.
using System;
using System.Collections.Generic;
using System.Text;

namespace AiServer;

internal static class Multipart
{
    internal sealed class Part
    {
        public string Name;
        public string FileName;
        public string ContentType;
        public byte[] Data;
    }

    internal static List<Part> Parse(string contentType, byte[] body)
    {
        if (contentType == null || !contentType.StartsWith("multipart/form-data", StringComparison.OrdinalIgnoreCase)) return null;
        string boundary = null;
        foreach (var piece in contentType.Split(';'))
        {
            var p = piece.Trim();
            if (p.StartsWith("boundary=", StringComparison.OrdinalIgnoreCase)) boundary = p.Substring(9).Trim().Trim('"');
        }
        if (string.IsNullOrEmpty(boundary)) return null;
        var delim = Encoding.ASCII.GetBytes("--" + boundary);
        var parts = new List<Part>();
        int at = IndexOf(body, delim, 0);
        if (at < 0) return null;
        while (true)
        {
            int after = at + delim.Length;
            // "--" after the boundary closes the body.
            if (after + 1 < body.Length && body[after] == '-' && body[after + 1] == '-') break;
            int headStart = SkipLineEnd(body, after);
            int headEnd = IndexOf(body, Encoding.ASCII.GetBytes("\r\n\r\n"), headStart);
            int sep = 4;
            if (headEnd < 0)
            {
                // Unlike RFC 2046, which always ends a part's headers with CRLF CRLF, this stub
                // also accepts a bare LF LF when no CRLF CRLF follows the boundary.
                headEnd = IndexOf(body, Encoding.ASCII.GetBytes("\n\n"), headStart);
                sep = 2;
            }
            if (headEnd < 0) break;
            int next = IndexOf(body, delim, headEnd + sep);
            if (next < 0) break;
            int dataStart = headEnd + sep, dataEnd = next;
            // The line break before the next boundary belongs to the boundary.
            if (dataEnd - 2 >= dataStart && body[dataEnd - 2] == '\r' && body[dataEnd - 1] == '\n') dataEnd -= 2;
            else if (dataEnd - 1 >= dataStart && body[dataEnd - 1] == '\n') dataEnd -= 1;
            var part = new Part { Data = body.AsSpan(dataStart, dataEnd - dataStart).ToArray() };
            foreach (var line in Encoding.UTF8.GetString(body, headStart, headEnd - headStart).Split('\n'))
            {
                var l = line.Trim();
                if (l.StartsWith("Content-Disposition:", StringComparison.OrdinalIgnoreCase))
                {
                    part.Name = Param(l, "name");
                    part.FileName = Param(l, "filename");
                }
                else if (l.StartsWith("Content-Type:", StringComparison.OrdinalIgnoreCase))
                    part.ContentType = l.Substring(13).Trim();
            }
            parts.Add(part);
            at = next;
        }
        return parts;
    }

    static string Param(string header, string key)
    {
        foreach (var piece in header.Split(';'))
        {
            var p = piece.Trim();
            if (p.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase))
                return p.Substring(key.Length + 1).Trim().Trim('"');
        }
        return null;
    }

    static int SkipLineEnd(byte[] b, int i)
    {
        if (i < b.Length && b[i] == '\r') i++;
        if (i < b.Length && b[i] == '\n') i++;
        return i;
    }

    static int IndexOf(byte[] hay, byte[] needle, int from)
    {
        if (from < 0) from = 0;
        int found = hay.AsSpan(from).IndexOf(needle);
        return found < 0 ? -1 : from + found;
    }
}
