/*
 * Tests for uninstall and update cleanup. They cover removing an old install with its shortcut,
 * registry key and desktop copy, and refusing to proceed while a recorded process still runs. They
 * also check process-record cleanup after exit, hash validation in registration arguments, and the
 * pointer-file migration. The cleanup test uses the real desktop folder and the HKCU key.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using App.Strings;
using Xunit;

namespace App.Signatures.Tests
{
    public class UninstallTests
    {
        [Fact]
        public void CleanupAfterUpdateRemovesTheInstallItsShortcutKeyAndUnchangedDesktopCopy()
        {
            // The backup folder is a sibling of the install, named from string entry 221 followed
            // by "1".
            string parent = Fixture.NewDir(), install = Path.Combine(parent, "app"), backup = Path.Combine(parent, StringTable.GetString221() + "1");
            // This uses the user's real desktop folder, creating it if absent, so copy.exe and
            // app.lnk are placed there.
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), copy = Path.Combine(desktop, "copy.exe"), shortcut = Path.Combine(desktop, "app.lnk");
            Directory.CreateDirectory(install);
            Directory.CreateDirectory(desktop);
            File.WriteAllText(copy, "copy");
            ShortcutHelper.CreateShortcut(shortcut, Path.Combine(install, StringTable.GetString126()), install, copy);
            Registry.CurrentUser.CreateSubKey(StringTable.GetString132()).Dispose();
            // The hash passed is the copy's own, so the copy counts as unchanged. The test expects
            // the install, shortcut, copy and registry key to be removed, and a pointer file in
            // parent to hold the backup path.
            InstallerCore.CleanupAfterUpdate(install, shortcut, copy, ElevationHelper.ComputeSha256(copy), backup);
            Assert.False(Directory.Exists(install));
            Assert.Equal(backup, File.ReadAllText(Path.Combine(parent, StringTable.GetString218())));
            Assert.Null(Registry.CurrentUser.OpenSubKey(StringTable.GetString132()));
            Assert.False(File.Exists(shortcut));
            Assert.False(File.Exists(copy));

            Directory.CreateDirectory(install);
            File.WriteAllText(copy, "changed");
            ShortcutHelper.CreateShortcut(shortcut, Path.Combine(parent, StringTable.GetString126()), install, copy);
            // In this second round the copy's content changed, the hash passed is not its own, and
            // the shortcut points outside the install. Both the shortcut and the copy must stay.
            InstallerCore.CleanupAfterUpdate(install, shortcut, copy, new string('0', 64), backup);
            Assert.True(File.Exists(shortcut));
            Assert.True(File.Exists(copy));
        }

        [Fact]
        public void EnsureNotRunningRefusesALiveRecordedProcessAndAnUnreadableRecord()
        {
            string install = Fixture.NewDir(), recordDir = Path.Combine(install, StringTable.GetString260()), record = Path.Combine(recordDir, StringTable.GetString261());
            Directory.CreateDirectory(recordDir);
            Process self = Process.GetCurrentProcess();
            // The start time in UTC ticks tells this process apart. A record one tick off must be
            // treated as another process with the same id.
            long startTicks = self.StartTime.ToUniversalTime().Ticks;
            Func<long, string> recordOf = ticks => Fixture.Json(new Dictionary<string, object> { { StringTable.GetString231(), self.Id }, { StringTable.GetString232(), ticks } });
            File.WriteAllText(record, recordOf(startTicks));
            // A live id with a matching start time is refused.
            Assert.Throws<IOException>(() => InstallerCore.EnsureNotRunning(install));
            File.WriteAllText(record, recordOf(startTicks + 1));
            InstallerCore.EnsureNotRunning(install);
            // An unparseable record is refused rather than ignored.
            File.WriteAllText(record, "{");
            Assert.Throws<IOException>(() => InstallerCore.EnsureNotRunning(install));
        }

        [Fact]
        public void WriteProcessRecordAndWaitRemovesTheRecordOnceTheProcessExits()
        {
            string install = Fixture.NewDir();
            // "sleep 1" gives a short-lived child process, and after waiting the record folder
            // must be empty.
            using (Process process = Process.Start(new ProcessStartInfo("sleep", "1") { UseShellExecute = false }))
                InstallerCore.WriteProcessRecordAndWait(install, process, "sleep");
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(install, StringTable.GetString260())));
        }

        [Fact]
        public void BuildRegistrationArgsNeedsA64CharacterHexHash()
        {
            // A hash of 64 hex characters passes, while 63 characters or a non-hex letter throw
            // ArgumentException.
            InstallerCore.BuildRegistrationArgs("/setup.exe", new string('a', 64), 1);
            Assert.Throws<ArgumentException>(() => InstallerCore.BuildRegistrationArgs("/setup.exe", new string('a', 63), 1));
            Assert.Throws<ArgumentException>(() => InstallerCore.BuildRegistrationArgs("/setup.exe", new string('g', 64), 1));
        }

        [Fact]
        public void MigrateFromPointerFileNeedsAPointerToAChildOfTheParent()
        {
            string parent = Fixture.NewDir(), install = Path.Combine(parent, "app");
            // With no pointer file there is nothing to migrate, and no error is thrown.
            InstallerCore.MigrateFromPointerFile(parent, install);
            // A pointer naming a folder outside parent must be refused.
            File.WriteAllText(Path.Combine(parent, StringTable.GetString218()), Fixture.NewDir());
            Assert.Throws<IOException>(() => InstallerCore.MigrateFromPointerFile(parent, install));
        }
    }
}
