/*
 * Formats up to maxBytes of data as hex dump lines: an 8-digit hex offset, 16 hex bytes with an
 * extra gap after the eighth, then the printable ASCII view. A final line counts any bytes left
 * out.
 */
using System;
using System.Text;

namespace GsaEditor.Helpers;

public static class HexDumper
{
    public static string Dump(byte[] data, int maxBytes = 512)
    {
        var sb = new StringBuilder();
        var len = Math.Min(data.Length, maxBytes);
        // For example 20 bytes give two rows at offsets 00000000 and 00000010, and the second row
        // holds 4 bytes.
        for (var i = 0; i < len; i += 16)
        {
            sb.Append($"{i:X8}  ");
            var end = Math.Min(i + 16, len);
            for (var j = i; j < end; j++)
            {
                sb.Append($"{data[j]:X2} ");
                if (j == i + 7) sb.Append(' ');
            }
            // Missing bytes on the last row are padded with three spaces each, keeping the ASCII
            // column aligned.
            for (var j = end; j < i + 16; j++)
            {
                sb.Append("   ");
                if (j == i + 7) sb.Append(' ');
            }
            sb.Append("  ");
            for (var j = i; j < end; j++)
            {
                var c = (char)data[j];
                // Only characters from space to '~' are shown; every other byte becomes '.'.
                sb.Append(c is >= ' ' and <= '~' ? c : '.');
            }
            sb.AppendLine();
        }
        // For example 600 bytes with the default limit end with "... (88 more bytes)".
        if (data.Length > maxBytes)
            sb.AppendLine($"... ({data.Length - maxBytes} more bytes)");
        return sb.ToString();
    }
}
