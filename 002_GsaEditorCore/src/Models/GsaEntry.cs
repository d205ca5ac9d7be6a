/*
 * Holds one archive member's name, lengths, compression flag and stored bytes. GetDecompressedData
 * and SetData convert between stored and plain bytes through ZlibHelper, and SetData keeps
 * RawData, both lengths and IsCompressed consistent for GsaWriter.
 */
using GsaEditor.Core.Compression;
using GsaEditor.Core.IO;

namespace GsaEditor.Core.Models
{
    public class GsaEntry
    {
        public string Alias { get; set; }
        public bool IsCompressed { get; set; }
        public uint OriginalLength { get; set; }
        public uint CompressedLength { get; set; }
        public byte[] RawData { get; set; } // Data directly read from file, might be compressed
        public long DataOffset { get; set; }

        public byte[] GetDecompressedData()
        {
            if (!IsCompressed || RawData == null) return RawData;
            return ZlibHelper.Decompress(RawData, OriginalLength);
        }

        public void SetData(byte[] uncompressedData, bool compress)
        {
            OriginalLength = (uint)uncompressedData.Length;
            if (compress)
            {
                byte[] compressed = ZlibHelper.Compress(uncompressedData);
                // Compression is kept only when it saves more than 8 bytes. For example, a
                // 100-byte input must compress to 91 bytes or fewer, and otherwise it is stored
                // plain with CompressedLength equal to OriginalLength.
                if (compressed.Length + 8 < uncompressedData.Length)
                {
                    RawData = compressed;
                    CompressedLength = (uint)RawData.Length;
                    IsCompressed = true;
                    return;
                }
            }

            RawData = uncompressedData;
            CompressedLength = OriginalLength;
            IsCompressed = false;
        }
    }
}
