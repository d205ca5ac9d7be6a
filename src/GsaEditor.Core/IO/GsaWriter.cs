/*
 * Serializes an archive into the binary layout that GsaReader parses: the magic word, the
 * alignment values for NARD, each entry's header and stored payload, and a terminator. Aliases are
 * checked first, so an archive the reader would cut short is refused before any byte is written.
 * With a NARD OffsetPadding, zero padding goes before each entry, before each payload and before
 * the terminator, matching the reader's skips. Writing an entry updates its DataOffset, which
 * GsaIndexWriter then records.
 */
using System.IO;
using System.Text;
using GsaEditor.Core.Models;

namespace GsaEditor.Core.IO
{
    public static class GsaWriter
    {
        private const uint MAGIC_NARC = 0x4E415243; // "NARC"
        private const uint MAGIC_NARD = 0x4E415244; // "NARD"
        private const uint TERMINATOR = 0xFFFFFFFF;
        private const int MAX_ALIAS_LENGTH = 0x1FF;

        public static void Write(GsaArchive archive, string filePath)
        {
            // This check runs before File.Create, so a rejected archive leaves any existing file
            // untouched.
            CheckAliases(archive);
            using (var fs = File.Create(filePath))
            {
                Write(archive, fs);
            }
        }

        public static void Write(GsaArchive archive, Stream stream)
        {
            CheckAliases(archive);
            using (var writer = new BinaryWriter(stream, Encoding.ASCII, leaveOpen: true))
            {
                if (archive.Format == GsaFormat.NARC)
                {
                    writer.Write(MAGIC_NARC);
                }
                else
                {
                    writer.Write(MAGIC_NARD);
                    writer.Write(archive.OffsetPadding);
                    writer.Write(archive.SizePadding);
                }

                foreach (var entry in archive.Entries)
                {
                    WriteEntry(writer, entry, archive);
                }

                // NARD: align before writing the terminator
                if (archive.Format == GsaFormat.NARD && archive.OffsetPadding > 0)
                    WritePadding(writer, archive.OffsetPadding);

                // The reader takes this value as an alias length above the limit and stops.
                writer.Write(TERMINATOR);
            }
        }

        private static void WriteEntry(BinaryWriter writer, GsaEntry entry, GsaArchive archive)
        {
            if (archive.Format == GsaFormat.NARD && archive.OffsetPadding > 0)
                WritePadding(writer, archive.OffsetPadding);

            byte[] aliasBytes = Encoding.ASCII.GetBytes(entry.Alias);
            // The length counts ASCII bytes; non-ASCII characters become '?'.
            writer.Write((uint)aliasBytes.Length);
            writer.Write(aliasBytes);

            writer.Write((byte)(entry.IsCompressed ? 1 : 0));
            // The lengths come from the entry's fields, not from RawData.Length, so they must
            // agree with the payload. The reader reads OriginalLength bytes for raw entries and
            // CompressedLength bytes for compressed ones.
            writer.Write(entry.OriginalLength);

            if (entry.IsCompressed)
            {
                writer.Write(entry.CompressedLength);
            }

            if (archive.Format == GsaFormat.NARD && archive.OffsetPadding > 0)
                WritePadding(writer, archive.OffsetPadding);

            // This replaces the offset taken at read time with the payload's position in this new
            // output.
            entry.DataOffset = writer.BaseStream.Position;
            writer.Write(entry.RawData);
        }

        /// <summary>
        /// The reader takes an alias length of 0 or above 511 as the end of entries, which would drop
        /// that entry and all after it; such an archive is refused before anything is written.
        /// </summary>
        private static void CheckAliases(GsaArchive archive)
        {
            foreach (var entry in archive.Entries)
            {
                int length = Encoding.ASCII.GetByteCount(entry.Alias);
                if (length == 0 || length > MAX_ALIAS_LENGTH)
                    throw new InvalidDataException($"Entry alias '{entry.Alias}' must be 1 to {MAX_ALIAS_LENGTH} bytes long.");
            }
        }

        private static void WritePadding(BinaryWriter writer, int alignment)
        {
            if (alignment <= 1) return;

            long currentPos = writer.BaseStream.Position;
            long remainder = currentPos % alignment;
            
            if (remainder > 0)
            {
                // For example, position 13 with alignment 16 gives remainder 13 and writes 3 zero
                // bytes.
                int paddingBytes = (int)(alignment - remainder);
                writer.Write(new byte[paddingBytes]); // These should explicitly be 0x00
            }
        }
    }
}
