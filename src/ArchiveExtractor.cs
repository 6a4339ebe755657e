using System;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using System.Linq;
using App.Strings;

namespace App.Signatures
{
    static class ArchiveExtractor
    {
        public static void ExtractVerified(Stream archive, string destination, string expectedHash)
        {
            if (!archive.CanSeek) throw new InvalidDataException(StringTable.GetString138());
            archive.Position = 0L;
            using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
            {
                // BitConverter gives dash-separated hex, so expectedHash must be in the same case
                // and separator form as this replacement produces.
                string actualHash = BitConverter.ToString(sha.ComputeHash(archive)).Replace(StringTable.GetString70(), StringTable.GetString7());
                if (actualHash != expectedHash) throw new InvalidDataException(StringTable.GetString139());
            }
            // Hashing reads the stream to its end, so it has to be rewound before ZipArchive reads
            // it.
            archive.Position = 0L;
            string root = Path.GetFullPath(destination).TrimEnd(Path.DirectorySeparatorChar);
            // The destination must not exist yet, so extraction never merges into or overwrites
            // earlier content.
            if (Directory.Exists(root) || File.Exists(root)) throw new IOException(StringTable.GetString140());
            HashSet<string> seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // leaveOpen is true, so the caller keeps ownership of the archive stream.
            using (ZipArchive zip = new ZipArchive(archive,ZipArchiveMode.Read,true))
            {
                long totalLength = 0L;
                foreach (ZipArchiveEntry entry in zip.Entries)
                {
                    // The first pass only validates, so a bad entry anywhere throws before any
                    // directory or file is created.
                    string relativePath = entry.FullName.Replace('/', Path.DirectorySeparatorChar);
                    string fullPath = Path.GetFullPath(Path.Combine(root, relativePath));
                    // Each entry is rejected if it resolves outside the root, has a
                    // parent-directory segment, contains a drive or stream colon, is stored as a
                    // symbolic link (Unix mode bits 0xA000 in the high word of the external
                    // attributes) or repeats an earlier path under case-insensitive comparison.
                    if (!fullPath.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
                        relativePath.Split(Path.DirectorySeparatorChar).Any(part => part == StringTable.GetString331()) ||relativePath.Contains(':') ||
                        ((entry.ExternalAttributes >> 16) & 0xF000) == 0xA000 || !seenPaths.Add(fullPath)) throw new InvalidDataException(StringTable.GetString141());
                    // checked() turns a sum that overflows a long into an OverflowException
                    // instead of wrapping past the size limit.
                    totalLength = checked(totalLength + entry.Length);
                    // The limits are 2 GiB (0x80000000 bytes) of declared uncompressed data and
                    // 15000 entries in total.
                    if (totalLength > 0x80000000L || zip.Entries.Count > 15000) throw new InvalidDataException(StringTable.GetString142());
                }
                Directory.CreateDirectory(root);
                foreach (ZipArchiveEntry entry in zip.Entries)
                {
                    string targetPath = Path.GetFullPath(Path.Combine(root, entry.FullName.Replace('/', Path.DirectorySeparatorChar)));
                    if (entry.FullName.EndsWith(StringTable.GetString143()) || entry.FullName.EndsWith(StringTable.GetString65()))
                    {
                        Directory.CreateDirectory(targetPath);
                        continue;
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(targetPath));
                    // CreateNew makes a second write to the same path throw, on top of the
                    // duplicate check in the first pass.
                    using (FileStream output = new FileStream(targetPath,FileMode.CreateNew,FileAccess.Write,FileShare.None))
                    using (Stream input = entry.Open()) input.CopyTo(output);
                }
            }
        }
    }
}
