/*
 * Formats bytes as a hex dump in rows of 16: an 8-digit hex offset, the hex values, then a
 * character column where control characters show as a dot. At most maxBytes bytes are shown,
 * followed by a note giving the full length.
 */
using System;
using System.Text;

namespace GsaEditor.Helpers;

public static class HexDumper
{
    public static string Dump(byte[] data, int maxBytes = 512)
    {
        var displayLength = Math.Min(data.Length, maxBytes);
        var sb = new StringBuilder();
        for (var offset = 0; offset < displayLength; offset += 16)
        {
            sb.Append($"{offset:X8}  ");
            for (var i = 0; i < 16; i++)
            {
                // Missing bytes on the last row are padded with three spaces. For a 20-byte input,
                // the second row still lines up its character column after 4 values.
                if (offset + i < displayLength)
                    sb.Append($"{data[offset + i]:X2} ");
                else
                    sb.Append("   ");
            }

            sb.Append(" ");
            for (var i = 0; i < 16 && offset + i < displayLength; i++)
            {
                var c = (char)data[offset + i];
                sb.Append(char.IsControl(c) ? '.' : c);
            }

            sb.AppendLine();
        }

        if (data.Length > maxBytes)
            sb.AppendLine($"... ({data.Length} bytes total, showing first {maxBytes})");

        return sb.ToString();
    }
}
