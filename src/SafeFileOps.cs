using System;
using System.IO;
using App.Strings;

namespace App.Signatures
{
    static class SafeFileOps
    {
        internal static string ResolveExistingPath(string path, bool allowMissing)
        {
            string fullPath = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);
            if (!allowMissing && !Directory.Exists(fullPath)) throw new DirectoryNotFoundException(fullPath);
            return fullPath;
        }

        internal static string ResolveCreatingPath(string dir)
        {
            Directory.CreateDirectory(dir);
            return ResolveExistingPath(dir, false);
        }

        internal static void VerifyAncestors(string dir)
        {
            // Folders that do not exist yet are passed over; every existing one up to the root is
            // checked.
            for (DirectoryInfo current = new DirectoryInfo(Path.GetFullPath(dir)); current != null; current = current.Parent)
                if (current.Exists && (current.Attributes & FileAttributes.ReparsePoint) != 0)
                    throw BuildIOException(StringTable.GetString208(), StringTable.GetString209(), current.FullName, 0);
        }

        internal static IOException BuildIOException(string text, string detail, string path, int code)
        {
            return new IOException(text + " " + detail + " (" + path + ")", code);
        }

        /// <summary>
        /// Holds a lock file open inside the folder, so the folder cannot be renamed or removed while
        /// the lock is held. The file is shared for reading and writing, so the lock can be taken
        /// again inside itself, and it is deleted when the last holder closes it.
        /// </summary>
        internal sealed class PathHandleLock : IDisposable
        {
            readonly FileStream stream;

            internal PathHandleLock(string dir)
            {
                stream = new FileStream(Path.Combine(dir, "installer.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite,
                                        FileShare.ReadWrite | FileShare.Delete, 1, FileOptions.DeleteOnClose);
            }

            public void Dispose()
            {
                stream.Dispose();
            }
        }
    }
}
