/*
 * Writes a plain-text index with one pipe-separated line per entry: name, 1/0 compression flag,
 * original length, compressed length and DataOffset. DataOffset is printed as it stands, so
 * GsaWriter.Write must run first if the offsets should match a freshly written archive.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using GsaEditor.Core.Models;

namespace GsaEditor.Core.IO
{
    public static class GsaIndexWriter
    {
        public static void Write(GsaArchive archive, string filePath)
        {
            // A null archive or an empty entry list leaves any existing index file unchanged.
            if (archive == null || archive.Entries == null || archive.Entries.Count == 0)
                return;

            var sb = new StringBuilder();
            foreach (var entry in archive.Entries)
            {
                // Basic .txt with equal-aligned columns:
                // [filename] [method] [length] [compressed_length] [offset]
                var columnId = entry.Alias.PadRight(17, ' ');
                int method = entry.IsCompressed ? 1 : 0;
                
                // Invariant culture keeps the digits the same on every locale, and padding only
                // adds spaces, so a value wider than its column widens the line rather than being
                // cut.
                var columnMethod = method.ToString(CultureInfo.InvariantCulture).PadLeft(5, ' ');
                var columnLength = entry.OriginalLength.ToString(CultureInfo.InvariantCulture).PadLeft(11, ' ');
                var columnCompLength = entry.CompressedLength.ToString(CultureInfo.InvariantCulture).PadLeft(11, ' ');
                // Leave a bit of padding after offset for a trailing |
                var columnOffset = entry.DataOffset.ToString(CultureInfo.InvariantCulture).PadLeft(11, ' ');

                sb.Append($"{columnId}| {columnMethod}| {columnLength}| {columnCompLength}| {columnOffset}|\n");
            }

            File.WriteAllText(filePath, sb.ToString());
        }
    }
}
