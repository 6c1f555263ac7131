/*
 * Computes one MD5 over a file or a list of files, reading each file in 80 KB pieces so that no
 * file is held in memory whole. The same files in another order give a different hash.
 */
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Communication.Util
{
    public static class Md5Extensions
    {
        public static string GetMd5FromFile(this string path)
        {
            return GetMd5FromFiles(new List<string> { path });
        }

        /// <summary>One md5 over the files' bytes, one after the other, as lower-case hex.</summary>
        public static string GetMd5FromFiles(this List<string> files)
        {
            using (var md5 = MD5.Create())
            {
                var buffer = new byte[81920];
                foreach (var file in files)
                {
                    using (var stream = File.OpenRead(file))
                    {
                        int read;
                        while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            // Feeds the hash piece by piece; no output copy is needed, so null is
                            // passed.
                            md5.TransformBlock(buffer, 0, read, null, 0);
                        }
                    }
                }
                // Ends the hash with no further bytes, so an empty list hashes zero bytes.
                md5.TransformFinalBlock(buffer, 0, 0);
                var sb = new StringBuilder();
                foreach (var b in md5.Hash)
                {
                    // Two lower-case hex digits per byte give a 32-character string.
                    sb.Append(b.ToString("x2"));
                }
                return sb.ToString();
            }
        }
    }
}
