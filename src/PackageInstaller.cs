using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using App.Strings;

namespace App.Signatures
{
    static class PackageInstaller
    {
        internal static string ResolveFinalPath(string path)
        {
            string fullPath = Path.GetFullPath(path);
            // Only an existing file resolves, and the exception carries the full path as its file
            // name.
            if (!File.Exists(fullPath)) throw new FileNotFoundException(null, fullPath);
            return fullPath;
        }

        /// <summary>
        /// Extracts the embedded package into a staging folder beside the install, swaps it in with
        /// rollback, registers the uninstaller and the shortcut, runs the setup script, shows the
        /// post-update notice once, and relaunches. Returns 0, or 3 after the error was shown.
        /// </summary>
        internal static int Install()
        {
            try
            {
                // This check runs before anything on disk or in the registry is touched.
                RunningProcessGuard.EnsureNoRunningProcess();
                string mainExeName = Path.GetFileNameWithoutExtension(StringTable.GetString126());
                string shortcutPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), mainExeName + StringTable.GetString145());
                string destDir = InstallerCore.FindExistingInstall(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringTable.GetString109(), mainExeName), shortcutPath);
                string parentDir = SafeFileOps.ResolveCreatingPath(Path.GetDirectoryName(destDir));
                // This is read before the swap, because once WriteUninstallRegistry has run the
                // registered build is the new package's (the tests read back the manifest's 42).
                // An unregistered folder gives 0.
                long previousBuild = InstallationChecker.ReadRegisteredBuild(destDir);
                // The staging folder gets a fresh GUID name in the same parent as the install, so
                // each run stages into a folder no earlier run used.
                string stagingDir = Path.Combine(parentDir, Guid.NewGuid().ToString(StringTable.GetString76()));
                string packageHash;
                Assembly assembly = Assembly.GetExecutingAssembly();
                // The package's hash is embedded beside it, in the form ElevationHelper.ComputeSha256 gives.
                using (StreamReader hashReader = new StreamReader(assembly.GetManifestResourceStream(StringTable.GetString69() + ".sha256")))
                using (Stream package = assembly.GetManifestResourceStream(StringTable.GetString69()))
                {
                    // Trim drops any trailing newline stored with the hash.
                    packageHash = hashReader.ReadToEnd().Trim();
                    ArchiveExtractor.ExtractVerified(package, stagingDir, packageHash);
                }
                // The staged tree is checked before the swap, so a package that fails the check
                // never replaces the install.
                if (!InstallationChecker.IsValidInstallation(stagingDir)) throw new InvalidDataException();
                UpdateManifest manifest = InstallationChecker.LoadManifest(stagingDir);
                string mainExe = Path.Combine(destDir, StringTable.GetString126());
                // The registry entry and shortcut are written through the callback, inside the
                // replace step rather than after it.
                InstallerCore.ReplaceDirectoryWithRollback(parentDir, destDir, stagingDir, () =>
                {
                    InstallerCore.WriteUninstallRegistry(destDir, shortcutPath);
                    ShortcutHelper.CreateShortcut(shortcutPath, mainExe, destDir, mainExe);
                });
                InstallerCore.MigrateFromPointerFile(parentDir, destDir);
                InstallerCore.RunSetupProcess(destDir);
                // Nothing is saved unless previousBuild is positive and the new sequence is
                // larger. A fresh install, with previous build 0, therefore never gets a notice.
                RecordCache.SaveRecord(destDir, manifest.Product, manifest.Channel, previousBuild, manifest.Sequence, manifest.Version);
                NumberedMessage notice = RecordCache.TryLoadRecord(destDir, manifest.Product, manifest.Channel, (int)manifest.Sequence, manifest.Version);
                // The conditions short-circuit. The entry is reserved before the dialog, so a
                // later check in this process or run finds it cached and does not show the notice
                // again.
                if (RecordCache.VerifyStored(destDir, notice) && RecordCache.ProbeWritable(destDir, notice) && RecordCache.ReserveEntry(destDir, notice))
                {
                    MessageBox.Show(notice.Text, notice.Caption);
                    // The receipt ties the shown notice's JSON to this package's hash.
                    RecordCache.WriteReceipt(destDir, notice, packageHash);
                }
                ElevationHelper.Relaunch(destDir, shortcutPath);
                return 0;
            }
            catch (Exception ex)
            {
                // Any failure is logged and shown, and no later step runs. The caller gets 3.
                Diagnostics.ShowError(ex, StringTable.GetString305());
                return 3;
            }
        }
    }
}
