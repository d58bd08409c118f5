/*
 * Compresses a string's UTF-8 bytes with GZip into a byte array, the form that the example
 * decompresses from LogoManualClass.ReceivedData.
 */
using System.IO;
using System.IO.Compression;
using System.Text;

namespace MilaTor
{
    public static class CompressModule
    {
        /// <summary>
        /// GZip of the string's UTF-8 bytes.
        /// </summary>
        public static byte[] CompressString(string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            using (MemoryStream output = new MemoryStream())
            {
                using (GZipStream gzip = new GZipStream(output, CompressionMode.Compress))
                    gzip.Write(bytes, 0, bytes.Length);
                // This runs after the GZip stream is disposed, which writes its final block and
                // footer; reading the array earlier would give truncated data.
                return output.ToArray();
            }
        }
    }
}
