using GsaEditor.Core.Compression;

namespace GsaEditor.Core.Models
{
    public class GsaEntry
    {
        public string Alias { get; set; } = string.Empty;
        public bool IsCompressed { get; set; }
        public uint OriginalLength { get; set; }
        public uint CompressedLength { get; set; }
        public byte[] RawData { get; set; } = System.Array.Empty<byte>(); // The remaining bytes which contain the actual payload

        // The data offset is calculated by the reader and writer but we keep it for internal structural mapping
        public long DataOffset { get; set; }

        /// <summary>
        /// Decompresses the raw data if it is compressed. Returns the decompressed payload.
        /// </summary>
        public byte[] GetDecompressedData()
        {
            if (!IsCompressed)
                return RawData;
            
            // OriginalLength caps the output, so a stored length smaller than the real payload
            // silently truncates the result.
            return ZlibHelper.Decompress(RawData, OriginalLength);
        }

        /// <summary>
        /// Sets new uncompressed data and compresses it according to the IsCompressed flag.
        /// </summary>
        public void SetData(byte[] uncompressedData, bool compress)
        {
            // The compression flag and both lengths are reset together so the entry header written
            // later agrees with RawData.
            OriginalLength = (uint)uncompressedData.Length;
            IsCompressed = compress;

            if (compress)
            {
                RawData = ZlibHelper.Compress(uncompressedData);
                CompressedLength = (uint)RawData.Length;
            }
            else
            {
                // The caller's array is stored as is, not copied.
                RawData = uncompressedData;
                CompressedLength = OriginalLength;
            }
        }
    }
}
