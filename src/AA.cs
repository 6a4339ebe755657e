using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using App.Strings;

namespace App.Signatures
{
    static class InstallationChecker
    {
        static bool IsPeFile(string path)
        {
            if (!File.Exists(path)) return false;
            using (FileStream stream = File.OpenRead(path)) using (BinaryReader reader = new BinaryReader(stream))
                {
                    // The first two bytes must be the DOS signature (0x5A4D), and a DOS header is
                    // at least 64 bytes long.
                    if (stream.Length < 64L || reader.ReadUInt16() != 23117) return false;
                    // Offset 60 (0x3C) of the DOS header holds the file offset of the PE header.
                    stream.Position = 60L;
                    int headerOffset = reader.ReadInt32();
                    // The offset must lie past the DOS header and leave room for the 4-byte
                    // signature, so the read below stays within the file.
                    if (headerOffset < 64 || headerOffset > stream.Length - 4L) return false;
                    stream.Position = headerOffset;
                    // 17744 is 0x4550, the PE signature read as a little-endian value.
                    return reader.ReadUInt32() == 17744u;
                }
        }

        internal static bool IsValidInstallation(string directory)
        {
            InstallerCore.DeleteDirectoryChecked(Path.GetDirectoryName(directory), directory);
            foreach (var specialFolder in new[]
                     {
                         Environment.SpecialFolder.UserProfile,
                         Environment.SpecialFolder.DesktopDirectory,
                         Environment.SpecialFolder.Personal,
                         Environment.SpecialFolder.LocalApplicationData,
                         Environment.SpecialFolder.ApplicationData
                     })
            {
                string protectedRoot = Environment.GetFolderPath(specialFolder);
                // A user's root folders are refused as install folders, compared as full paths
                // without a trailing backslash and ignoring case.
                if (!string.IsNullOrEmpty(protectedRoot) &&
                    string.Equals(Path.GetFullPath(directory).TrimEnd('\\'),
                                  Path.GetFullPath(protectedRoot).TrimEnd('\\'),
                                  StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }
            string mainExe = Path.Combine(directory, StringTable.GetString126());
            try
            {
                // GetAssemblyName throws BadImageFormatException for a PE file that is not a
                // managed assembly, and that counts as an invalid installation.
                if (!IsPeFile(mainExe) || AssemblyName.GetAssemblyName(mainExe).Name != StringTable.GetString127()) return false;
            }
            catch (BadImageFormatException)
            {
                return false;
            }
            // Two files are required, and at least one of the last two alternatives must also be
            // present.
            return IsPeFile(Path.Combine(directory, StringTable.GetString128())) && IsPeFile(Path.Combine(directory, StringTable.GetString129())) &&
                   (IsPeFile(Path.Combine(directory, StringTable.GetString130())) || IsPeFile(Path.Combine(directory, StringTable.GetString131())));
        }

        internal static long ReadRegisteredBuild(string directory)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(StringTable.GetString132()))
            {
                // Any missing key, mismatched marker, path pointing elsewhere or unparsable build
                // returns 0, so 0 means no usable registered build.
                if (key == null 
                    || Convert.ToString(key.GetValue(StringTable.GetString133())) != StringTable.GetString109()) return 0L;
                string installPath = key.GetValue(StringTable.GetString134()) as string;
                if (string.IsNullOrEmpty(installPath) || !string.Equals(SafeFileOps.ResolveExistingPath(installPath, true), directory, StringComparison.OrdinalIgnoreCase)) return 0L;
                long build;
                // Only strictly positive builds are returned; zero or a negative value is reported
                // as 0.
                return long.TryParse(Convert.ToString(key.GetValue(StringTable.GetString135())), out build) && build > 0L ? build : 0L;
            }
        }

        internal static UpdateManifest LoadManifest(string directory)
        {
            string manifestPath = Path.Combine(directory, StringTable.GetString112());
            if (!File.Exists(manifestPath)) throw new InvalidDataException(StringTable.GetString136());
            UpdateManifest manifest = UpdateManifest.Parse(File.ReadAllBytes(manifestPath), false);
            // A manifest for another channel is refused even if it parses.
            if (manifest.Channel != StringTable.GetString115()) throw new InvalidDataException(StringTable.GetString137());
            return manifest;
        }

        internal static string PassThrough(string value, string other)
        {
            return value;
        }
    }
}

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

namespace App.Signatures
{
    static class ElevationHelper
    {
        internal static string ComputeSha256(string path)
        {
            using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
            using (FileStream stream = File.OpenRead(path))
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace(StringTable.GetString70(), StringTable.GetString7());
        }

        internal static bool HasNoReparsePoints(string path)
        {
            // Every ancestor up to the volume root is checked, because a junction at any level
            // could redirect the path.
            for (string current = Path.GetFullPath(path); !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
                if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) return false;
            return true;
        }

        internal static List<FileMatch> FindMatchingFiles(string directory, string shortcutPath, string targetPath, string currentExePath, IEnumerable<string> knownHashes)
        {
            directory = Path.GetFullPath(directory);
            targetPath = Path.GetFullPath(targetPath);
            var hashes = new HashSet<string>(knownHashes, StringComparer.OrdinalIgnoreCase);
            var matches = new List<FileMatch>();
            // If the folder itself is reached through a reparse point, nothing is matched and an
            // empty list is returned.
            if (!HasNoReparsePoints(directory)) return matches;
            foreach (string file in Directory.GetFiles(directory))
            {
                try
                {
                    // The active shortcut and the running executable are never collected here; the
                    // caller adds the executable separately.
                    if (string.Equals(file, shortcutPath, StringComparison.OrdinalIgnoreCase) || string.Equals(file, currentExePath, StringComparison.OrdinalIgnoreCase) ||
                        !HasNoReparsePoints(file)) continue;
                    string extension = Path.GetExtension(file), hash = null;
                    bool isMatch = false;
                    if (extension.Equals(StringTable.GetString144(), StringComparison.OrdinalIgnoreCase))
                    {
                        // Executables over 128 MiB (134217728 bytes) are skipped rather than
                        // hashed.
                        if (new FileInfo(file).Length > 134217728L) continue;
                        hash = ComputeSha256(file);
                        isMatch = hashes.Contains(hash);
                    }
                    else if (extension.Equals(StringTable.GetString145(), StringComparison.OrdinalIgnoreCase))
                    {
                        ShortcutHelper.ShortcutInfo info = ShortcutHelper.ReadShortcut(file);
                        // A shortcut without a description that points straight at the install
                        // target is a stale copy.
                        isMatch = string.IsNullOrEmpty(info.Description) && string.Equals(info.Path, targetPath, StringComparison.OrdinalIgnoreCase);
                        // A shortcut without a description that points at the running exe, or at
                        // an exe in this folder, only matches if that exe hashes to a known value.
                        if (!isMatch && string.IsNullOrEmpty(info.Description) && Path.IsPathRooted(info.Path) &&
                            (string.Equals(info.Path, currentExePath, StringComparison.OrdinalIgnoreCase) ||
                             string.Equals(Path.GetDirectoryName(info.Path), directory, StringComparison.OrdinalIgnoreCase)) &&
                            Path.GetExtension(info.Path).Equals(StringTable.GetString144(), StringComparison.OrdinalIgnoreCase) &&
                            File.Exists(info.Path) && HasNoReparsePoints(info.Path) && new FileInfo(info.Path).Length <= 134217728L) isMatch = hashes.Contains(ComputeSha256(info.Path));
                    }
                    // The shortcut file's own hash is stored so the removal script can check it
                    // was not changed in the meantime.
                    if (isMatch) matches.Add(new FileMatch {SourcePath = file, Hash = hash ?? ComputeSha256(file)});
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
                catch (System.Runtime.InteropServices.COMException)
                {
                }
            }
            return matches;
        }

        internal sealed class FileMatch
        {
            internal string SourcePath, Hash;
        }

        static string Quote(string value)
        {
            // Embedded quote characters are doubled so the value stays a single literal in the
            // generated script.
            return StringTable.GetString93() + value.Replace(StringTable.GetString93(), StringTable.GetString94()) + StringTable.GetString93();
        }

        internal static string BuildCommandLine(string directory, IEnumerable<FileMatch> matches, int processId)
        {
            StringBuilder script = new StringBuilder(StringTable.GetString146());
            script.Append(StringTable.GetString147());
            script.Append(StringTable.GetString148());
            // The script is only given a process id to wait on when the id is positive.
            if (processId > 0) script.Append(StringTable.GetString149()).Append(processId).Append(StringTable.GetString150());
            script.Append(StringTable.GetString151()).Append(Quote(Path.GetFullPath(directory))).Append(StringTable.GetString152());
            foreach (var match in matches)
            {
                // Every path in the script must sit directly in the scanned folder, or the whole
                // script is refused.
                if (!string.Equals(Path.GetDirectoryName(Path.GetFullPath(match.SourcePath)), Path.GetFullPath(directory),
                                   StringComparison.OrdinalIgnoreCase)) throw new IOException(StringTable.GetString153());
                script.Append(StringTable.GetString154()).Append(Quote(match.SourcePath)).Append(StringTable.GetString155());
                script.Append(StringTable.GetString156()).Append(Quote(match.Hash)).Append(StringTable.GetString157());
            }
            script.Append(StringTable.GetString158());
            return script.ToString();
        }

        internal static void Relaunch(string installDirectory, string shortcutPath)
        {
            // The shortcut path is rebuilt from the resolved folder so it matches the paths
            // returned by Directory.GetFiles.
            string shortcutDirectory = SafeFileOps.ResolveCreatingPath(Path.GetDirectoryName(shortcutPath));
            shortcutPath = Path.Combine(shortcutDirectory, Path.GetFileName(shortcutPath));
            List<string> knownHashes = new List<string>();
            using (Stream resource = Assembly.GetExecutingAssembly().GetManifestResourceStream(StringTable.GetString159()))
            {
                // A missing resource leaves the list of known hashes empty instead of throwing.
                if (resource != null) using (StreamReader reader = new StreamReader(resource))
                    {
                        while (!reader.EndOfStream) knownHashes.Add(reader.ReadLine().Trim());
                    }
            }
            string targetPath = PackageInstaller.ResolveFinalPath(Path.Combine(installDirectory, StringTable.GetString126()));
            string currentExePath = PackageInstaller.ResolveFinalPath(Application.ExecutablePath);
            var matches = ValidateAndCollect(shortcutDirectory, shortcutPath, targetPath, currentExePath, knownHashes);
            // No process is started when there is nothing to remove.
            if (matches.Count == 0) return;
            string script = BuildCommandLine(shortcutDirectory, matches, Process.GetCurrentProcess().Id);
            // The script is encoded as UTF-16LE and then Base64, the form an encoded-command
            // argument expects.
            string encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
            Process.Start(new ProcessStartInfo(Path.Combine(
                              Environment.GetFolderPath(Environment.SpecialFolder.System), StringTable.GetString99()),
                              StringTable.GetString100() + encoded)
                          {UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden});
        }

        internal static List<FileMatch> ValidateAndCollect(string directory, string shortcutPath, string targetPath, string currentExePath, IEnumerable<string> knownHashes)
        {
            // The shortcut must already point at the installed executable before any cleanup
            // happens; otherwise an IOException is thrown.
            if (!File.Exists(shortcutPath) || !File.Exists(targetPath) || !HasNoReparsePoints(shortcutPath) ||
                !string.Equals(ShortcutHelper.ReadShortcut(shortcutPath).Path, targetPath, StringComparison.OrdinalIgnoreCase))
                throw new IOException(StringTable.GetString160());
            var hashes = new HashSet<string>(knownHashes, StringComparer.OrdinalIgnoreCase);
            // The running executable's own hash counts as known, so copies of it in the folder
            // match too.
            if (File.Exists(currentExePath) && HasNoReparsePoints(currentExePath)) hashes.Add(ComputeSha256(currentExePath));
            var matches = FindMatchingFiles(directory, shortcutPath, targetPath, currentExePath, hashes);
            // The running copy is only scheduled for removal when it sits in the scanned folder
            // and is not the installed target itself.
            if (string.Equals(Path.GetDirectoryName(Path.GetFullPath(currentExePath)), Path.GetFullPath(directory),
                              StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(currentExePath, targetPath, StringComparison.OrdinalIgnoreCase) && HasNoReparsePoints(currentExePath))
                matches.Add(new FileMatch {SourcePath = currentExePath, Hash = ComputeSha256(currentExePath)});
            return matches;
        }
    }
}

namespace App.Signatures
{
    sealed class ProcessRunningException : IOException
    {
        internal ProcessRunningException() : base(StringTable.GetString161()) { }
    }
    static class RunningProcessGuard
    {
        internal static void EnsureNoRunningProcess()
        {
            Process[] processes = Process.GetProcessesByName(StringTable.GetString162());
            try
            {
                foreach (Process process in processes)
                {
                    bool running;
                    // A process that cannot be queried is skipped rather than treated as running.
                    try { running = !process.HasExited; } catch (InvalidOperationException) { continue; }
                    if (running) throw new ProcessRunningException();
                }
            }
            finally
            {
                // Every Process object is disposed, including when the check throws early.
                foreach (Process process in processes) process.Dispose();
            }
        }
    }
}
