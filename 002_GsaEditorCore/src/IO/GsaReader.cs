/*
 * Parses a GSA archive in its "narx" or "nard" form into a GsaArchive that holds each entry's
 * name, lengths, compression flag and stored bytes. After a 32-byte header (magic, file size,
 * name-table offset, data offset, entry count and three reserved words), it walks the 20-byte
 * entry records in order. For each record it jumps to the name table and then to the payload, and
 * seeks back to the record afterwards. Names are read one after another, so the nth record takes
 * the nth null-terminated name. Payloads are kept as stored, and decompression happens later
 * through GsaEntry.
 */
using System;
using System.IO;
using System.Text;
using GsaEditor.Core.Models;

namespace GsaEditor.Core.IO
{
    public static class GsaReader
    {
        /// <summary>
        /// In this overload the header offsets are absolute file positions, and DataOffset records
        /// the payload's absolute position in the file.
        /// </summary>
        public static GsaArchive Read(string filePath)
        {
            using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            {
                var archive = new GsaArchive();
                var magicBytes = new byte[4];
                fs.Read(magicBytes, 0, 4);
                string magic = Encoding.ASCII.GetString(magicBytes);

                // Any other four bytes, including a file shorter than four bytes, end parsing with
                // an exception before any entry is read.
                if (magic == "narx") archive.Format = GsaFormat.NARC;
                else if (magic == "nard") archive.Format = GsaFormat.NARD;
                else throw new Exception("Unknown GSA format magic bytes: " + magic);

                byte[] buffer = new byte[4];
                fs.Read(buffer, 0, 4); uint fileSize = BitConverter.ToUInt32(buffer, 0);
                fs.Read(buffer, 0, 4); uint offsetToNames = BitConverter.ToUInt32(buffer, 0);
                fs.Read(buffer, 0, 4); uint offsetToData = BitConverter.ToUInt32(buffer, 0);
                fs.Read(buffer, 0, 4); uint fileCount = BitConverter.ToUInt32(buffer, 0);
                
                // Read Reserved / Padding 
                fs.Read(buffer, 0, 4); // mPaddingA[0]
                fs.Read(buffer, 0, 4); // mPaddingA[1]
                fs.Read(buffer, 0, 4); // mPaddingA[2]

                // Each entry record takes 20 bytes, so the count cannot exceed the bytes left
                // after the header divided by 20. For example, 400 remaining bytes allow at most
                // 20 entries, and a larger count throws before the loop runs.
                if (fileCount > (fs.Length - fs.Position) / 20)
                    throw new InvalidDataException("Entry count exceeds archive size: " + fileCount);

                // Only the start of the name table is stored in the header. Each later name starts
                // right after the previous name's terminator, so this cursor moves forward as
                // names are read.
                long currentNamesOffset = offsetToNames;

                for (int i = 0; i < fileCount; i++)
                {
                    var entry = new GsaEntry();

                    // Name hash
                    fs.Read(buffer, 0, 4); 
                    
                    // Original Offset (rel to data start)
                    fs.Read(buffer, 0, 4); uint originalOffset = BitConverter.ToUInt32(buffer, 0);
                    
                    // OriginalLength
                    fs.Read(buffer, 0, 4); entry.OriginalLength = BitConverter.ToUInt32(buffer, 0);
                    
                    // CompressedLength
                    fs.Read(buffer, 0, 4); entry.CompressedLength = BitConverter.ToUInt32(buffer, 0);
                    
                    // Compression flag
                    fs.Read(buffer, 0, 4); 
                    entry.IsCompressed = BitConverter.ToUInt32(buffer, 0) > 0;

                    // Save the position, jump to name, read null-terminated string
                    long pos = fs.Position;
                    fs.Position = currentNamesOffset;
                    
                    var nameBytes = new System.Collections.Generic.List<byte>();
                    int b;
                    // Reading stops at the zero terminator or at the end of the stream, so a last
                    // name with no terminator still ends the loop.
                    while ((b = fs.ReadByte()) != 0 && b != -1) {
                        nameBytes.Add((byte)b);
                    }
                    entry.Alias = Encoding.ASCII.GetString(nameBytes.ToArray());
                    // The position after the terminator is the start of the next entry's name.
                    currentNamesOffset = fs.Position;

                    // Jump back to continue reading metadata
                    fs.Position = pos;

                    // Read raw data
                    long dataPos = offsetToData + originalOffset;
                    entry.DataOffset = dataPos;
                    fs.Position = dataPos;
                    
                    // Compressed entries occupy CompressedLength bytes on disk and plain ones
                    // OriginalLength. Padding between payloads is never read.
                    uint readSize = entry.IsCompressed ? entry.CompressedLength : entry.OriginalLength;
                    // The first test keeps Length - dataPos from going negative. For example, in a
                    // 1000-byte file a payload at 900 may be at most 100 bytes long.
                    if (dataPos > fs.Length || readSize > fs.Length - dataPos)
                        throw new InvalidDataException("Entry data lies outside the archive: " + entry.Alias);
                    entry.RawData = new byte[readSize];
                    fs.Read(entry.RawData, 0, (int)readSize);

                    // Return to the entry table for the next entry
                    fs.Position = pos;

                    archive.Entries.Add(entry);
                }

                return archive;
            }
        }

        /// <summary>
        /// Reads an archive that begins at the stream's current position, so it can sit inside a
        /// larger stream. The stream must support seeking and Length, because the parser jumps
        /// between the record table, the names and the data.
        /// </summary>
        public static GsaArchive Read(Stream stream)
        {
            // Header offsets count from the archive's start, which is the stream's current position.
            long start = stream.Position;
            var archive = new GsaArchive();
            var magicBytes = new byte[4];
            stream.Read(magicBytes, 0, 4);
            string magic = Encoding.ASCII.GetString(magicBytes);

            if (magic == "narx") archive.Format = GsaFormat.NARC;
            else if (magic == "nard") archive.Format = GsaFormat.NARD;
            else throw new Exception("Unknown GSA format magic bytes: " + magic);

            byte[] buffer = new byte[4];
            stream.Read(buffer, 0, 4); uint fileSize = BitConverter.ToUInt32(buffer, 0);
            stream.Read(buffer, 0, 4); uint offsetToNames = BitConverter.ToUInt32(buffer, 0);
            stream.Read(buffer, 0, 4); uint offsetToData = BitConverter.ToUInt32(buffer, 0);
            stream.Read(buffer, 0, 4); uint fileCount = BitConverter.ToUInt32(buffer, 0);
            
            // Read Reserved / Padding 
            stream.Read(buffer, 0, 4); // mPaddingA[0]
            stream.Read(buffer, 0, 4); // mPaddingA[1]
            stream.Read(buffer, 0, 4); // mPaddingA[2]

            if (fileCount > (stream.Length - stream.Position) / 20)
                throw new InvalidDataException("Entry count exceeds archive size: " + fileCount);

            // Header offsets count from the archive's start, so each one is shifted by start
            // before the stream is positioned.
            long currentNamesOffset = start + offsetToNames;

            for (int i = 0; i < fileCount; i++)
            {
                var entry = new GsaEntry();

                // Name hash
                stream.Read(buffer, 0, 4); 
                
                // Original Offset (rel to data start)
                stream.Read(buffer, 0, 4); uint originalOffset = BitConverter.ToUInt32(buffer, 0);
                
                // OriginalLength
                stream.Read(buffer, 0, 4); entry.OriginalLength = BitConverter.ToUInt32(buffer, 0);
                
                // CompressedLength
                stream.Read(buffer, 0, 4); entry.CompressedLength = BitConverter.ToUInt32(buffer, 0);
                
                // Compression flag
                stream.Read(buffer, 0, 4); 
                entry.IsCompressed = BitConverter.ToUInt32(buffer, 0) > 0;

                // Save the position, jump to name, read null-terminated string
                long pos = stream.Position;
                stream.Position = currentNamesOffset;
                
                var nameBytes = new System.Collections.Generic.List<byte>();
                int b;
                while ((b = stream.ReadByte()) != 0 && b != -1) {
                    nameBytes.Add((byte)b);
                }
                entry.Alias = Encoding.ASCII.GetString(nameBytes.ToArray());
                currentNamesOffset = stream.Position;

                // Jump back to continue reading metadata
                stream.Position = pos;

                // Read raw data
                long dataPos = start + offsetToData + originalOffset;
                // DataOffset is stored relative to the archive's start, so it matches the file
                // overload when start is 0.
                entry.DataOffset = dataPos - start;
                stream.Position = dataPos;
                
                uint readSize = entry.IsCompressed ? entry.CompressedLength : entry.OriginalLength;
                // Bounds are checked against the whole stream's length, not the archive's stated
                // file size.
                if (dataPos > stream.Length || readSize > stream.Length - dataPos)
                    throw new InvalidDataException("Entry data lies outside the archive: " + entry.Alias);
                entry.RawData = new byte[readSize];
                stream.Read(entry.RawData, 0, (int)readSize);

                // Return to the entry table for the next entry
                stream.Position = pos;

                archive.Entries.Add(entry);
            }

            return archive;
        }
    }
}
