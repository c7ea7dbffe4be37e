/*
 * Inflates gzip data in memory: the input array is read through a decompressing stream, copied
 * into a growing buffer, and returned as a new byte array once the stream is closed.
 */
using System.IO;
using System.IO.Compression;

namespace Compression
{
    public enum CompressionTypes
    {
        GZip
    }

    public static class Compression
    {
        public static byte[] Decompress(byte[] data, CompressionTypes compressionType)
        {
            using (MemoryStream output = new MemoryStream())
            {
                using (GZipStream gzip = new GZipStream(new MemoryStream(data), CompressionMode.Decompress))
                {
                    gzip.CopyTo(output);
                }
                return output.ToArray();
            }
        }
    }
}
