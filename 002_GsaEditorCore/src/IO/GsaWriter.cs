/*
 * Serializes a GsaArchive into the layout GsaReader parses: a header, one 20-byte record per
 * entry, a table of null-terminated names, then each entry's RawData padded to an aligned chunk.
 * All section offsets are computed before writing. The whole image is built in a MemoryStream so
 * the file size can be patched in at offset 4, and the bytes are then copied to the target.
 * Writing also sets each entry's DataOffset to its payload position, which GsaIndexWriter prints
 * later.
 */
using System;
using System.IO;
using System.Text;
using GsaEditor.Core.Models;

namespace GsaEditor.Core.IO
{
    public static class GsaWriter
    {
        public static void Write(GsaArchive archive, string filePath)
        {
            using (var fs = new FileStream(filePath, FileMode.Create, FileAccess.Write))
            {
                Write(archive, fs);
            }
        }

        public static void Write(GsaArchive archive, Stream stream)
        {
            // OffsetPadding aligns each payload chunk and SizePadding aligns the start of the data
            // section. A zero or negative value falls back to 0x800 for NARD and 0x10 for NARC.
            int offsetPad = archive.OffsetPadding > 0 ? archive.OffsetPadding : (archive.Format == GsaFormat.NARD ? 0x800 : 0x10);
            int sizePad = archive.SizePadding > 0 ? archive.SizePadding : (archive.Format == GsaFormat.NARD ? 0x800 : 0x10);

            // Calculate header sizes dynamically
            uint headerSize = (archive.Format == GsaFormat.NARD) ? 256u : 48u;
            // The name table starts after the header area plus 0x20 bytes reserved per entry. For
            // example, NARC with 3 entries gives 48 + 96 = 144.
            uint offsetToNames = headerSize + ((uint)archive.Entries.Count * 0x20);
            uint currentNamesSize = 0;
            // Each name adds its ASCII length plus one terminator byte. For example, "a.bin" and
            // "b" take 6 + 2 = 8 bytes, so the names end at 152, which aligns up to a data offset
            // of 160 with 16-byte padding.
            foreach (var entry in archive.Entries)
                currentNamesSize += (uint)Encoding.ASCII.GetByteCount(entry.Alias) + 1;
            uint offsetToData = AlignUp(offsetToNames + currentNamesSize, (uint)sizePad);

            using (var ms = new MemoryStream())
            {
                // Magic
                if (archive.Format == GsaFormat.NARC) ms.Write(Encoding.ASCII.GetBytes("narx"), 0, 4);
                else ms.Write(Encoding.ASCII.GetBytes("nard"), 0, 4);

                // Placeholder FileSize
                ms.Write(BitConverter.GetBytes(0), 0, 4);
                ms.Write(BitConverter.GetBytes(offsetToNames), 0, 4); 
                ms.Write(BitConverter.GetBytes(offsetToData), 0, 4);  
                ms.Write(BitConverter.GetBytes(archive.Entries.Count), 0, 4);

                // Padding/Reserved bytes
                ms.Write(BitConverter.GetBytes(0), 0, 4); // mPaddingA[0]
                ms.Write(BitConverter.GetBytes(0), 0, 4); // mPaddingA[1]
                ms.Write(BitConverter.GetBytes(0), 0, 4); // mPaddingA[2]

                // Record offsets are relative to the data section and advance by each aligned
                // chunk. For example, payloads of 5 and 20 bytes with 16-byte padding get offsets
                // 0 and 16, and the next offset is 48.
                uint currentRelativeDataOffset = 0;

                // Entry Headers
                foreach (var entry in archive.Entries)
                {
                    // The name hash field is always written as zero, and GsaReader skips it.
                    ms.Write(BitConverter.GetBytes(0), 0, 4); // Name hash
                    ms.Write(BitConverter.GetBytes(currentRelativeDataOffset), 0, 4); // Original Offset
                    ms.Write(BitConverter.GetBytes(entry.OriginalLength), 0, 4);
                    ms.Write(BitConverter.GetBytes(entry.CompressedLength), 0, 4);

                    ms.Write(BitConverter.GetBytes(entry.IsCompressed ? 1 : 0), 0, 4); // Compression flag

                    // Calculate next relative offset
                    uint dataChunkSize = AlignUp(entry.IsCompressed ? entry.CompressedLength : entry.OriginalLength, (uint)offsetPad);
                    currentRelativeDataOffset += dataChunkSize;
                }

                // Name table
                PadTo(ms, offsetToNames, 0x00);
                // The zero padding before this loop fills the gap between the 20-byte records and
                // the reserved table size, so the names start exactly at offsetToNames.
                foreach (var entry in archive.Entries)
                {
                    byte[] nameBytes = Encoding.ASCII.GetBytes(entry.Alias);
                    ms.Write(nameBytes, 0, nameBytes.Length);
                    ms.WriteByte(0);
                }

                // Zero fill up to offsetToData makes the first payload start where the header
                // says.
                PadTo(ms, offsetToData, 0x00);

                // Data section
                // The index table needs the new offsets inside GsaIndexWriter
                foreach (var entry in archive.Entries)
                {
                    // Take the updated length from modification
                    uint dataChunkSize = AlignUp(entry.IsCompressed ? entry.CompressedLength : entry.OriginalLength, (uint)offsetPad);

                    // Set in entry so index writer can use it
                    entry.DataOffset = ms.Position; // absolute position in the file

                    // Each payload's position in ms is its offset from the start of the output,
                    // which equals the section offset plus the record's relative offset.
                    ms.Write(entry.RawData, 0, entry.RawData.Length);
                    // The target is the end of the aligned chunk. A 5-byte payload in a 16-byte
                    // chunk is followed by 11 zero bytes, which keeps the next payload at its
                    // recorded offset.
                    PadTo(ms, ms.Position + dataChunkSize - (uint)entry.RawData.Length, 0x00);
                }

                // File size
                ms.Position = 4;
                // The length is only known after all payloads are written, so the placeholder
                // written earlier is overwritten here.
                uint fileSize = (uint)ms.Length;
                ms.Write(BitConverter.GetBytes(fileSize), 0, 4);

                // Write everything to the file stream
                byte[] arr = ms.ToArray();
                stream.Write(arr, 0, arr.Length);
            }
        }

        /// <summary>
        /// Rounds up to the next multiple. For example, 20 with alignment 16 has remainder 4 and
        /// becomes 32, an exact multiple stays the same, and alignment 0 returns the value
        /// unchanged.
        /// </summary>
        private static uint AlignUp(uint value, uint alignment)
        {
            if (alignment == 0) return value;
            uint rem = value % alignment;
            return rem == 0 ? value : value + (alignment - rem);
        }

        /// <summary>
        /// PadTo only moves forward. When the stream is already at or past targetPos, nothing is
        /// written.
        /// </summary>
        private static void PadTo(Stream stream, long targetPos, byte fillByte)
        {
            while (stream.Position < targetPos)
            {
                stream.WriteByte(fillByte);
            }
        }
    }
}
