using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace GsaEditor.Core.IO
{
    public class GsaIndexEntry
    {
        public string Id { get; set; }
        public int Method { get; set; }
        public uint Length { get; set; }
        public uint CompressedLength { get; set; }
        public long Offset { get; set; }
    }

    public static class GsaIndexReader
    {
        /// <summary>
        /// Reads the last four columns as method, length, compressed length and offset, so extra
        /// columns between the name and those numbers are ignored; lines with non-numeric tails are
        /// dropped without error.
        /// </summary>
        public static List<GsaIndexEntry> Read(string filePath)
        {
            var entries = new List<GsaIndexEntry>();
            var lines = File.ReadAllLines(filePath);

            foreach (var line in lines)
            {
                if (string.IsNullOrWhiteSpace(line)) continue;

                // Empty cells are removed before counting, so an empty name column shifts the
                // count and the line may be skipped.
                var parts = line.Split('|')
                                .Select(p => p.Trim())
                                .Where(p => !string.IsNullOrEmpty(p))
                                .ToList();

                // If it lacks the Method|Length|CompressedLength|Offset or is empty, skip
                if (parts.Count < 5) continue;

                // We expect format: Filename | Method | Length | CompressedLength | Offset
                string filename = parts[0];
                // Adjust for any unexpected columns after the Offset (like hashes)
                // If the last 4 elements are numbers, they are Method, Length, CompressedLength, Offset
                if (parts.Count >= 5 && int.TryParse(parts[parts.Count - 4], out int method) &&
                    uint.TryParse(parts[parts.Count - 3], out uint length) &&
                    uint.TryParse(parts[parts.Count - 2], out uint compressedLength) &&
                    long.TryParse(parts[parts.Count - 1], out long offset))
                {
                    entries.Add(new GsaIndexEntry
                    {
                        Id = filename,
                        Method = method,
                        Length = length,
                        CompressedLength = compressedLength,
                        Offset = offset
                    });
                }
            }

            return entries;
        }
    }
}
