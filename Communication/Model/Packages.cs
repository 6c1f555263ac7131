/*
 * Describes what a transfer sends, with a name, total size and icon for both kinds: either one
 * file with its path and length, or several files given by path.
 */
using System.Collections.Generic;

namespace Communication.Model
{
    public class PackageBase
    {
        public string Name { get; set; }
        /// <summary>Bytes of all the package's files.</summary>
        public long Size { get; set; }
        public string ICO { get; set; }
    }

    public class PacketFile : PackageBase
    {
        public long FileSize { get; set; }
        public string FileFullPath { get; set; }
    }

    public class PacketMultiFile : PackageBase
    {
        public List<string> InnerFiles { get; set; } = new List<string>();
    }
}
