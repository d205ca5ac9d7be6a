/*
 * Converts entry payloads between plain bytes and raw deflate data with DeflateStream, which has
 * no zlib header or checksum, so GsaEntry can store and restore compressed entries.
 */
using System.IO;
using System.IO.Compression;

namespace GsaEditor.Core.Compression
{
    public static class ZlibHelper
    {
        public static byte[] Decompress(byte[] compressedData, uint originalLength)
        {
            // GSA uses standard deflate without the 2-byte zlib header
            using var ms = new MemoryStream(compressedData);
            using var ds = new DeflateStream(ms, CompressionMode.Decompress);
            using var outStream = new MemoryStream();
            ds.CopyTo(outStream);
            return outStream.ToArray();
        }

        public static byte[] Compress(byte[] data)
        {
            using var outStream = new MemoryStream();
            // The inner using block disposes the DeflateStream before ToArray runs, which flushes
            // the last compressed block into outStream; without it the returned bytes would be
            // incomplete.
            using (var ds = new DeflateStream(outStream, CompressionLevel.Optimal))
            {
                ds.Write(data, 0, data.Length);
            }
            return outStream.ToArray();
        }
    }
}
