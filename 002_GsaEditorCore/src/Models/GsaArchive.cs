/*
 * Holds an archive's format and ordered entries. Padding values of zero or less make GsaWriter use
 * its per-format defaults.
 */
using System.Collections.Generic;

namespace GsaEditor.Core.Models
{
    public enum GsaFormat
    {
        NARC = 0,
        NARD = 1
    }

    public class GsaArchive
    {
        public GsaFormat Format { get; set; }
        public int OffsetPadding { get; set; }
        public int SizePadding { get; set; }
        public List<GsaEntry> Entries { get; set; } = new List<GsaEntry>();
    }
}
