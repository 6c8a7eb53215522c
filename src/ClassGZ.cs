/*
 * Decodes a Base64 string of raw Deflate data and returns the inflated bytes as UTF-8 text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace PrintServerV2
{
    public class ClassGZ
    {
        /// <summary>
        /// Needs Base64 text of raw Deflate data with no gzip or zlib header; invalid Base64 throws
        /// FormatException and damaged data throws InvalidDataException.
        /// </summary>
        public static string descomprimir(String Texto)
        {
            byte[] buffer;
            byte[] zipBuffer = Convert.FromBase64String(Texto);
            using (MemoryStream UnZipStream = new MemoryStream(zipBuffer))
            {
                using (DeflateStream stream = new DeflateStream(UnZipStream, CompressionMode.Decompress))
                {
                    using (MemoryStream temp = new MemoryStream())
                    {
                        stream.CopyTo(temp);
                        buffer = temp.ToArray();
                    }
                }
            }
            return Encoding.UTF8.GetString(buffer);
        }
    }
}
