using System.IO;

namespace GsaEditor.Core.Compression
{
    public static class ZlibHelper
    {
        /// <summary>
        /// Decompresses a zlib-style stream.
        /// The format stores the 2-byte zlib header (0x78 0x9C) directly before the DEFLATE stream.
        /// Because .NET's DeflateStream expects a raw DEFLATE stream, we skip the first 2 bytes.
        /// </summary>
        public static byte[] Decompress(byte[] compressedData, uint originalLength)
        {
            if (compressedData.Length < 2)
                throw new InvalidDataException("Compressed data is too short to contain a zlib header.");

            // The stream starts after the two header bytes; the trailing Adler-32 is never
            // checked.
            using (var inputStream = new MemoryStream(compressedData, 2, compressedData.Length - 2))
            using (var deflateStream = new System.IO.Compression.DeflateStream(inputStream, System.IO.Compression.CompressionMode.Decompress))
            {
                using (var outputStream = new MemoryStream())
                {
                    var buffer = new byte[81920];
                    long remaining = originalLength;
                    int bytesRead;

                    // Read in chunks so the output only grows as far as the stream actually decompresses
                    while (remaining > 0 && (bytesRead = deflateStream.Read(buffer, 0, (int)System.Math.Min(buffer.Length, remaining))) > 0)
                    {
                        outputStream.Write(buffer, 0, bytesRead);
                        remaining -= bytesRead;
                    }

                    return outputStream.ToArray();
                }
            }
        }

        /// <summary>
        /// Compresses data using zlib compression.
        /// .NET's DeflateStream does not write the zlib 2-byte header (0x78 0x9C) or the Adler-32 checksum footer,
        /// so we write both manually.
        /// </summary>
        public static byte[] Compress(byte[] data)
        {
            using (var outputStream = new MemoryStream())
            {
                // Write zlib header (CMF=0x78, FLG=0x9C for default compression, 32K window)
                outputStream.WriteByte(0x78);
                outputStream.WriteByte(0x9C);

                // The deflate stream must be disposed before the checksum is written so its final
                // block is flushed ahead of the footer.
                using (var deflateStream = new System.IO.Compression.DeflateStream(outputStream, System.IO.Compression.CompressionLevel.Optimal, leaveOpen: true))
                {
                    deflateStream.Write(data, 0, data.Length);
                }

                // Compute Adler-32 checksum of the original uncompressed data
                uint checksum = ComputeAdler32(data);

                // Write 4-byte Adler-32 checksum footer (big-endian)
                outputStream.WriteByte((byte)(checksum >> 24));
                outputStream.WriteByte((byte)(checksum >> 16));
                outputStream.WriteByte((byte)(checksum >> 8));
                outputStream.WriteByte((byte)checksum);

                return outputStream.ToArray();
            }
        }

        private static uint ComputeAdler32(byte[] data)
        {
            const uint MOD_ADLER = 65521;
            uint a = 1;
            uint b = 0;

            for (int i = 0; i < data.Length; i++)
            {
                // Reducing modulo 65521 every byte keeps both sums far below uint overflow.
                a = (a + data[i]) % MOD_ADLER;
                b = (b + a) % MOD_ADLER;
            }

            // For empty input the checksum is 1: b is 0 and a stays 1.
            return (b << 16) | a;
        }
    }
}
