/*
 * Tests for shortcut files and the checks built on them. The tests round-trip a shortcut through
 * CreateShortcut and ReadShortcut, and find an install only through a shortcut to its main file.
 * They also validate that a desktop shortcut points at the target before the running copy is
 * collected with its SHA-256 for a command line.
 */
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using App.Strings;
using Xunit;

namespace App.Signatures.Tests
{
    public class ShortcutTests
    {
        [Fact]
        public void ReadShortcutGivesBackWhatCreateShortcutSet()
        {
            string dir = Fixture.NewDir(), shortcut = Path.Combine(dir, "app.lnk"), target = Path.Combine(dir, "app.exe");
            ShortcutHelper.CreateShortcut(shortcut, target, dir, target);
            ShortcutHelper.ShortcutInfo info = ShortcutHelper.ReadShortcut(shortcut);
            // Read back, the shortcut gives the target and working folder as passed, show command
            // 1, string entry 7 as arguments and an empty description.
            Assert.Equal(target, info.Path);
            Assert.Equal(dir, info.WorkingDirectory);
            Assert.Equal(1, info.ShowCommand);
            Assert.Equal(StringTable.GetString7(), info.Arguments);
            Assert.Equal("", info.Description);

            // Plain text in place of a shortcut makes the read fail with COMException.
            File.WriteAllText(shortcut, "not a shortcut");
            Assert.Throws<COMException>(() => ShortcutHelper.ReadShortcut(shortcut));
        }

        [Fact]
        public void FindExistingInstallFollowsAShortcutOnlyToTheMainExe()
        {
            // Clears any registry entry left by other tests, so only the shortcut can lead to the
            // install.
            Registry.CurrentUser.DeleteSubKeyTree(StringTable.GetString132(), false);
            string parent = Fixture.NewDir(), install = Fixture.NewInstall(Path.Combine(parent, "app")), shortcut = Path.Combine(parent, "app.lnk");
            // A shortcut to a PE stub inside the install is refused. Re-created to point at the
            // main file, it leads to the install folder.
            ShortcutHelper.CreateShortcut(shortcut, Path.Combine(install, StringTable.GetString128()), install, install);
            Assert.Throws<IOException>(() => InstallerCore.FindExistingInstall(Path.Combine(parent, "default"), shortcut));
            ShortcutHelper.CreateShortcut(shortcut, Path.Combine(install, StringTable.GetString126()), install, install);
            Assert.Equal(install, InstallerCore.FindExistingInstall(Path.Combine(parent, "default"), shortcut));
        }

        [Fact]
        public void ValidateAndCollectNeedsTheShortcutToTheTargetAndSchedulesTheRunningCopy()
        {
            string desktop = Fixture.NewDir(), install = Fixture.NewDir(), shortcut = Path.Combine(desktop, "app.lnk");
            string target = Path.Combine(install, StringTable.GetString126()), running = Path.Combine(desktop, "setup.exe");
            File.WriteAllText(target, "target");
            File.WriteAllText(running, "running");
            // The shortcut first points at the running copy instead of the target, so validation
            // must throw.
            ShortcutHelper.CreateShortcut(shortcut, running, install, running);
            Assert.Throws<IOException>(() => ElevationHelper.ValidateAndCollect(desktop, shortcut, target, running, new string[0]));

            ShortcutHelper.CreateShortcut(shortcut, target, install, target);
            // Once the shortcut points at the target, exactly one match is collected: the running
            // copy and its SHA-256.
            ElevationHelper.FileMatch match = Assert.Single(ElevationHelper.ValidateAndCollect(desktop, shortcut, target, running, new string[0]));
            Assert.Equal(running, match.SourcePath);
            Assert.Equal(ElevationHelper.ComputeSha256(running), match.Hash);
            ElevationHelper.BuildCommandLine(desktop, new[] { match }, 1);
            // The match now names another file while keeping the running copy's hash, and
            // BuildCommandLine must throw.
            match.SourcePath = target;
            Assert.Throws<IOException>(() => ElevationHelper.BuildCommandLine(desktop, new[] { match }, 1));
        }
    }
}
