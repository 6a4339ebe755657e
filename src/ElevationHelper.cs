using System;
using System.Diagnostics;
using System.IO;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using App.Strings;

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
