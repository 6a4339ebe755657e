/*
 * xUnit tests for install steps: hash-checked archive extraction, recognising an install folder,
 * loading the manifest, the uninstall registry entry and removing child folders. Each test works
 * in random temp folders from Fixture. The registry test deletes its HKCU key in a finally block,
 * so later tests start without it.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using Microsoft.Win32;
using App.Strings;
using Xunit;

namespace App.Signatures.Tests
{
    public class InstallTests
    {
        /// <summary>
        /// Writes a zip with one entry holding "content" under the given name, which may climb with
        /// "../". The random file name keeps several archives in one folder apart.
        /// </summary>
        static string Zip(string dir, string entryName)
        {
            string path = Path.Combine(dir, Path.GetRandomFileName() + ".zip");
            using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
            using (StreamWriter writer = new StreamWriter(zip.CreateEntry(entryName).Open())) writer.Write("content");
            return path;
        }

        static void Extract(string zipPath, string destination, string hash)
        {
            using (FileStream stream = File.OpenRead(zipPath)) ArchiveExtractor.ExtractVerified(stream, destination, hash);
        }

        [Fact]
        public void ExtractVerifiedExtractsOnlyAMatchingSafeArchiveIntoANewFolder()
        {
            string dir = Fixture.NewDir(), zip = Zip(dir, "a/b.txt"), climbing = Zip(dir, "../climbed.txt");
            string destination = Path.Combine(dir, "out"), refused = Path.Combine(dir, "refused");
            // The expected hash is the SHA-256 of the archive file itself. Passing another
            // archive's hash is therefore a mismatch.
            Extract(zip, destination, ElevationHelper.ComputeSha256(zip));
            Assert.Equal("content", File.ReadAllText(Path.Combine(destination, "a", "b.txt")));

            // The test expects three refusals: a hash mismatch, an entry escaping the destination,
            // and extracting into an existing destination. None of them may create "refused" or
            // write climbed.txt outside it.
            Assert.Throws<InvalidDataException>(() => Extract(zip, refused, ElevationHelper.ComputeSha256(climbing)));
            Assert.Throws<InvalidDataException>(() => Extract(climbing, refused, ElevationHelper.ComputeSha256(climbing)));
            Assert.Throws<IOException>(() => Extract(zip, destination, ElevationHelper.ComputeSha256(zip)));
            Assert.False(Directory.Exists(refused));
            Assert.False(File.Exists(Path.Combine(dir, "climbed.txt")));
            // The first extraction is left as it was, and destination still holds only folder "a".
            Assert.Single(Directory.GetFileSystemEntries(destination));
        }

        [Fact]
        public void IsValidInstallationNeedsTheManagedMainExeAndThePeFiles()
        {
            string dir = Fixture.NewInstall(Path.Combine(Fixture.NewDir(), "app"));
            Assert.True(InstallationChecker.IsValidInstallation(dir));
            // Deleting one PE stub is enough for the same folder to be rejected.
            File.Delete(Path.Combine(dir, StringTable.GetString130()));
            Assert.False(InstallationChecker.IsValidInstallation(dir));

            string unmanaged = Fixture.NewInstall(Path.Combine(Fixture.NewDir(), "app"));
            // Overwriting the main file with a PE stub keeps a PE image but drops the managed
            // assembly, and the folder must then be rejected.
            Fixture.WritePe(Path.Combine(unmanaged, StringTable.GetString126()));
            Assert.False(InstallationChecker.IsValidInstallation(unmanaged));
            // An unrelated existing folder such as the user profile must not pass.
            Assert.False(InstallationChecker.IsValidInstallation(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile)));
        }

        [Fact]
        public void LoadManifestRefusesAnotherChannelAndAMissingManifest()
        {
            string dir = Fixture.NewDir();
            // With no manifest file, the test expects InvalidDataException rather than a
            // file-not-found error.
            Assert.Throws<InvalidDataException>(() => InstallationChecker.LoadManifest(dir));
            Fixture.WriteManifest(dir, StringTable.GetString115());
            Assert.Equal(42L, InstallationChecker.LoadManifest(dir).Sequence);
            // Rewriting the manifest with the string entry 108 channel makes the same folder fail.
            Fixture.WriteManifest(dir, StringTable.GetString108());
            Assert.Throws<InvalidDataException>(() => InstallationChecker.LoadManifest(dir));
        }

        [Fact]
        public void UninstallRegistryGivesTheRegisteredBuildAndInstallFolder()
        {
            string parent = Fixture.NewDir(), install = Fixture.NewInstall(Path.Combine(parent, "app")), other = Path.Combine(parent, "other");
            File.WriteAllText(Path.Combine(install, StringTable.GetString240()), "uninstaller");
            try
            {
                InstallerCore.WriteUninstallRegistry(install, Path.Combine(parent, "app.lnk"));
                Assert.Equal(42L, InstallationChecker.ReadRegisteredBuild(install));
                // With the registry entry written, FindExistingInstall is expected to return the
                // registered install even though another default folder is passed.
                Assert.Equal(install, InstallerCore.FindExistingInstall(other, Path.Combine(parent, "app.lnk")));
                // A folder that was never registered reads as build 0.
                Assert.Equal(0L, InstallationChecker.ReadRegisteredBuild(other));
                Assert.True(File.Exists(Path.Combine(parent, StringTable.GetString237())));
            }
            finally
            {
                // Passing false means no exception is thrown if the key is already gone.
                Registry.CurrentUser.DeleteSubKeyTree(StringTable.GetString132(), false);
            }
        }

        [Fact]
        public void DirectoryTreesAreRemovedOnlyAsDirectChildrenWithoutLinks()
        {
            string parent = Fixture.NewDir(), child = Path.Combine(parent, "child"), linked = Path.Combine(parent, "linked");
            Directory.CreateDirectory(Path.Combine(child, "inner"));
            Directory.CreateDirectory(linked);
            // The symbolic link inside "linked" points back at parent, so following it during
            // removal would reach the folder being cleaned.
            Process.Start("ln", "-s " + parent + " " + Path.Combine(linked, "link")).WaitForExit();
            // A grandchild of parent is refused, and so is a direct child that contains a link.
            Assert.Throws<IOException>(() => InstallerCore.EnsureSafeChildDirectory(parent, Path.Combine(child, "inner")));
            Assert.Throws<IOException>(() => InstallerCore.EnsureSafeChildDirectory(parent, linked));

            InstallerCore.RemoveDirectoryTree(parent, child);
            Assert.False(Directory.Exists(child));
            // Only "linked" remains, so removal touched nothing beside "child".
            Assert.Equal(new[] { linked }, Directory.GetFileSystemEntries(parent));
        }
    }
}
