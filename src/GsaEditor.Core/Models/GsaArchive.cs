/*
 * Holds a parsed archive: its format, the NARD alignment values and the entries, which GsaWriter
 * writes in list order.
 */
using System.Collections.Generic;

namespace GsaEditor.Core.Models
{
    public enum GsaFormat
    {
        NARC,
        NARD
    }

    public class GsaArchive
    {
        public GsaFormat Format { get; set; } = GsaFormat.NARC;
        
        // Only relevant for NARD format
        public int OffsetPadding { get; set; } = 0;
        public int SizePadding { get; set; } = 0;

        public List<GsaEntry> Entries { get; set; } = new List<GsaEntry>();
    }
}
