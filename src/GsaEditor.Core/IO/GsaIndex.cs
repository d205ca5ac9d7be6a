/*
 * Reads and writes a text index of an archive's entries, in a nested tag format where each entry
 * block lists its ID, compressed length, length, data offset and method. The reader pulls out each
 * entry block with one pattern and that block's tags with another. Missing or unparsable values
 * are left at their defaults. The writer builds the same layout from GsaArchive entries and skips
 * the bootstrap alias. It takes each offset from the entry's DataOffset, so the index matches
 * whichever GsaReader or GsaWriter pass last set those offsets.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using GsaEditor.Core.Models;

namespace GsaEditor.Core.IO
{
    public class GsaIndexEntry
    {
        public string Id { get; set; } = string.Empty;
        public int Method { get; set; }
        public uint Length { get; set; }
        public uint CompressedLength { get; set; }
        public long Offset { get; set; }
    }

    public static class GsaIndexReader
    {
        /// <summary>
        /// The body runs lazily from "&lt;Entry=" to the first newline followed by optional
        /// whitespace and '&gt;', which is the writer's closing "\t&gt;" line. Tag lines start with
        /// '&lt;' after their indent, so they never end a block early.
        /// </summary>
        private static readonly Regex EntryRegex = new Regex(@"<Entry=(?<body>.*?)\n\s*>", RegexOptions.Compiled | RegexOptions.Singleline);
        /// <summary>
        /// A value stops at the first quote or '&gt;', so an ID containing either character is cut
        /// short when it is read back.
        /// </summary>
        private static readonly Regex TagRegex = new Regex(@"<(?<name>\w+)=""?(?<value>[^"">]*)""?>", RegexOptions.Compiled);
        
        public static List<GsaIndexEntry> Read(string filePath)
        {
            var text = File.ReadAllText(filePath);
            var entries = new List<GsaIndexEntry>();

            foreach (Match entryMatch in EntryRegex.Matches(text))
            {
                var entry = new GsaIndexEntry();
                var body = entryMatch.Groups["body"].Value;
                
                foreach (Match tagMatch in TagRegex.Matches(body))
                {
                    string name = tagMatch.Groups["name"].Value;
                    string val = tagMatch.Groups["value"].Value;
                    
                    switch (name)
                    {
                        case "ID": entry.Id = val; break;
                        // Any method other than "Zlib", in any letter case, counts as raw.
                        case "Method": entry.Method = val.Equals("Zlib", System.StringComparison.OrdinalIgnoreCase) ? 1 : 0; break;
                        // An unparsable number becomes 0, which is also the value left by a
                        // missing tag. Unknown tag names are ignored.
                        case "Len": entry.Length = uint.TryParse(val, out uint l) ? l : 0; break;
                        case "CompLen": entry.CompressedLength = uint.TryParse(val, out uint cl) ? cl : 0; break;
                        case "Offset": entry.Offset = long.TryParse(val, out long o) ? o : 0; break;
                    }
                }
                entries.Add(entry);
            }

            return entries;
        }
    }

    public static class GsaIndexWriter
    {
        private const string BootstrapAlias = "bootstrap.txt";

        public static void Write(GsaArchive archive, string filePath)
        {
            var sb = new StringBuilder();
            
            sb.Append("<Version=1.0>\n");
            sb.Append("<Index=\n");
            foreach (var entry in archive.Entries)
            {
                // The comparison ignores case, so "BOOTSTRAP.TXT" is left out as well.
                if (string.Equals(entry.Alias, BootstrapAlias, System.StringComparison.OrdinalIgnoreCase)) continue;

                sb.Append("\t<Entry=\n");
                sb.Append("\t\t<ID=\"").Append(entry.Alias).Append("\">\n");
                sb.Append("\t\t<CompLen=").Append(entry.CompressedLength).Append(">\n");
                sb.Append("\t\t<Len=").Append(entry.OriginalLength).Append(">\n");
                sb.Append("\t\t<Offset=").Append(entry.DataOffset).Append(">\n");
                sb.Append("\t\t<Method=\"").Append(entry.IsCompressed ? "Zlib" : "Raw").Append("\">\n");
                sb.Append("\t>\n");
            }
            sb.Append(">\n");

            File.WriteAllText(filePath, sb.ToString(), new UTF8Encoding(false));
        }
    }
}
