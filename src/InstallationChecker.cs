using Microsoft.Win32;
using System;
using System.IO;
using System.Reflection;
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
            InstallerCore.EnsureSafeChildDirectory(Path.GetDirectoryName(directory), directory);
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
    }
}
