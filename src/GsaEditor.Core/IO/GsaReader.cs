/*
 * Parses a binary archive from a seekable stream. A magic word selects the plain or the NARD
 * layout, and NARD adds two alignment values to the header. Entries are then read in sequence:
 * alias length, ASCII alias, flag byte, original length, a compressed length only when the flag is
 * set, and the stored payload. For NARD, padding is skipped before each header and before each
 * payload. Reading stops without error at the terminator, at an out-of-range alias length or at
 * any truncated field, and the entries read so far are kept.
 */
using System.IO;
using System.Text;
using GsaEditor.Core.Models;

namespace GsaEditor.Core.IO
{
    public static class GsaReader
    {
        private const uint MAGIC_NARC = 0x4E415243; // "NARC"
        private const uint MAGIC_NARD = 0x4E415244; // "NARD"
        private const int MAX_ALIAS_LENGTH = 0x1FF;

        public static GsaArchive Read(string filePath)
        {
            using (var fs = File.OpenRead(filePath))
            {
                return Read(fs);
            }
        }

        public static GsaArchive Read(Stream stream)
        {
            // leaveOpen keeps the caller's stream open, and only the path overload disposes its
            // own file stream.
            using (var reader = new BinaryReader(stream, Encoding.ASCII, leaveOpen: true))
            {
                var archive = new GsaArchive();
                uint magic = reader.ReadUInt32();
                
                if (magic == MAGIC_NARC)
                {
                    archive.Format = GsaFormat.NARC;
                }
                else if (magic == MAGIC_NARD)
                {
                    archive.Format = GsaFormat.NARD;
                    // OffsetPadding drives both alignment points in ReadEntry. SizePadding is only
                    // stored, so that GsaWriter can write it back.
                    archive.OffsetPadding = reader.ReadInt32();
                    archive.SizePadding = reader.ReadInt32();
                }
                else
                {
                    throw new InvalidDataException($"Invalid GSA magic word: 0x{magic:X8}. Expected NARC (0x{MAGIC_NARC:X8}) or NARD (0x{MAGIC_NARD:X8}).");
                }

                // Position and Length are used throughout, so the stream must support seeking.
                while (stream.Position < stream.Length)
                {
                    var entry = ReadEntry(reader, archive);
                    if (entry == null)
                        break; // End of entries or Terminator
                    
                    archive.Entries.Add(entry);
                }

                return archive;
            }
        }

        private static GsaEntry? ReadEntry(BinaryReader reader, GsaArchive archive)
        {
            var stream = reader.BaseStream;
            if (stream.Position >= stream.Length)
                return null;

            // NARD alignment for offset
            if (archive.Format == GsaFormat.NARD && archive.OffsetPadding > 0)
                AlignStream(stream, archive.OffsetPadding);

            // The terminator (0xFFFFFFFF) is read in place of an alias length and rejected below.
            if (stream.Length - stream.Position < 4)
                return null; // Truncated

            uint aliasLen = reader.ReadUInt32();
            // A null result ends reading without an error, so any entries after a bad length are
            // dropped instead of reported.
            if (aliasLen == 0 || aliasLen > MAX_ALIAS_LENGTH)
            {
                return null;
            }

            if (stream.Length - stream.Position < aliasLen)
                return null;

            byte[] aliasBytes = reader.ReadBytes((int)aliasLen);
            string alias = Encoding.ASCII.GetString(aliasBytes);

            // These five bytes cover the flag byte and the original length.
            if (stream.Length - stream.Position < 5)
                return null;
            byte flags = reader.ReadByte();
            bool isCompressed = (flags & 0x01) != 0;

            uint originalLength = reader.ReadUInt32();
            if (isCompressed && stream.Length - stream.Position < 4)
                return null;
            // For raw entries the compressed length mirrors the original length, so both fields
            // hold a usable size.
            uint compressedLength = isCompressed ? reader.ReadUInt32() : originalLength;

            // NARD alignment for payload
            if (archive.Format == GsaFormat.NARD && archive.OffsetPadding > 0)
                AlignStream(stream, archive.OffsetPadding);

            // This is taken after alignment, so it is the payload's absolute position, which is
            // the value the index records as Offset.
            long dataOffset = stream.Position;
            uint lengthToRead = isCompressed ? compressedLength : originalLength;
            
            // Alignment can move Position past Length. The difference then goes negative, and this
            // check returns null.
            if (stream.Length - stream.Position < lengthToRead)
                return null;

            byte[] payload = reader.ReadBytes((int)lengthToRead);

            return new GsaEntry
            {
                Alias = alias,
                IsCompressed = isCompressed,
                OriginalLength = originalLength,
                CompressedLength = compressedLength,
                RawData = payload,
                DataOffset = dataOffset
            };
        }

        private static void AlignStream(Stream stream, int alignment)
        {
            if (alignment <= 1) return;
            long pos = stream.Position;
            // For example, position 13 with alignment 16 gives padding 13, so the stream moves to
            // 16, while position 32 stays where it is.
            long padding = pos % alignment;
            if (padding != 0)
            {
                stream.Position = pos + (alignment - padding);
            }
        }
    }
}
