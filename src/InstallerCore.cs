/*
 * Installs, swaps, backs up and removes an application directory that must be a direct child of a
 * parent folder, rejecting reparse points before each step. Child processes are tracked through a
 * small JSON record of process id and start time, which EnsureNotRunning reads back alongside a
 * scan of running executables. ReplaceDirectoryWithRollback carries the fixed SharedDirectories
 * set from the old tree into a prepared one and swaps them by renames. RunUpdate reads the install
 * from a per-user registry key, confirms with the user, and runs an elevated script. It then backs
 * up the shared directories, deletes the install and its key, and starts a follow-up process.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
using App.Strings;

namespace App.Signatures {

internal static class InstallerCore {
  internal const string UninstallKeyPath = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\INKAndroidDesktop";

  /// <summary>
  /// True when path equals an entry of SharedDirectories, or starts with that entry followed by the
  /// GetString65 suffix; both tests ignore case.
  /// </summary>
  internal static bool MatchesAnyPath(string path) {
    return SharedDirectories.Any(dir => path.Equals(dir, StringComparison.OrdinalIgnoreCase) || path.StartsWith(dir + StringTable.GetString65(), StringComparison.OrdinalIgnoreCase));
  }

  /// <summary>
  /// Throws unless dir is a direct child of parentDir, then checks the ancestors, and when dir
  /// exists rejects any reparse point anywhere inside it.
  /// </summary>
  internal static void EnsureSafeChildDirectory(string parentDir, string dir) {
    // GetFullPath and TrimEnd make the GetDirectoryName test exact: with parentDir C:\Apps\ and
    // dir C:\Apps\Tool, both sides become C:\Apps, whereas C:\Apps\x\Tool yields C:\Apps\x and
    // throws.
    parentDir = Path.GetFullPath(parentDir).TrimEnd(Path.DirectorySeparatorChar);
    dir = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar);
    if(!string.Equals(Path.GetDirectoryName(dir), parentDir, StringComparison.OrdinalIgnoreCase))
      throw new IOException(StringTable.GetString207());
    SafeFileOps.VerifyAncestors(dir);
    // A directory that does not exist yet passes after the ancestor check, so targets about to be
    // created can be validated.
    if(Directory.Exists(dir)) AssertNoReparsePoints(dir);
  }

  /// <summary>
  /// Recurses over every entry and throws on the first reparse point; a reparse directory throws
  /// before it could be descended into.
  /// </summary>
  private static void AssertNoReparsePoints(string dir) {
    foreach(FileSystemInfo info in new DirectoryInfo(dir).GetFileSystemInfos()) {
      if((info.Attributes & FileAttributes.ReparsePoint) != 0)
        throw SafeFileOps.BuildIOException(StringTable.GetString208(), StringTable.GetString209(), info.FullName, 0);
      if(info is DirectoryInfo) AssertNoReparsePoints(info.FullName);
    }
  }

  /// <summary>
  /// Validation and deletion both run while the PathHandleLock on parentDir is held.
  /// </summary>
  internal static void RemoveDirectoryTree(string parentDir, string dir) {
    using(new SafeFileOps.PathHandleLock(parentDir)) {
      EnsureSafeChildDirectory(parentDir, dir);
      Directory.Delete(dir, true);
    }
  }

  /// <summary>
  /// Retries only Win32 errors 5, 32 and 33 (access denied, sharing and lock violations), and only
  /// while src still exists and dest does not. Attempts 0 to 19 sleep 100 ms and retry; attempt 20
  /// rethrows, giving at most 21 tries over about 2 seconds.
  /// </summary>
  internal static void MoveDirectoryWithRetry(string src, string dest) {
    for(int attempt = 0; ; attempt++) {
      try {
        Directory.Move(src, dest);
        return;
      }
      catch(Exception ex) when(ex is IOException || ex is UnauthorizedAccessException) {
        // The low 16 bits of an HRESULT built from a Win32 error give that error, e.g. 0x80070020
        // yields 32.
        int win32Code = ex.HResult & 0xFFFF;
        if(attempt >= 20
          || (win32Code != 5 && win32Code != 32 && win32Code != 33) || !Directory.Exists(src) || Directory.Exists(dest)) {
          Diagnostics.Log(StringTable.GetString210() + src + StringTable.GetString211() + dest + StringTable.GetString212() + win32Code.ToString() + StringTable.GetString213() + Environment.CurrentDirectory);
          throw;
        }
        // Only the first retry is logged, so a long wait leaves one log line plus the final
        // failure line.
        if(attempt == 0) Diagnostics.Log(StringTable.GetString214() + win32Code.ToString());
        Thread.Sleep(100);
        // Both paths are checked again after each sleep, so a reparse point that appears during
        // the wait stops the next move.
        EnsureSafeChildDirectory(Path.GetDirectoryName(src), src);
        EnsureSafeChildDirectory(Path.GetDirectoryName(dest), dest);
      }
    }
  }

  /// <summary>
  /// Order: checks, copy the shared directories from the old destDir into tempPath, rename destDir
  /// aside, rename tempPath into place, then run cleanUp. If the second rename or cleanUp throws,
  /// the new tree is removed and the old one is renamed back. With deleteSelfAfter the old tree
  /// stays on disk under its temporary name and is only logged.
  /// </summary>
  internal static void ReplaceDirectoryWithRollback(string parentDir, string destDir, string tempPath, Action cleanUp, bool deleteSelfAfter = false) {
    using(new SafeFileOps.PathHandleLock(parentDir)) {
      RunningProcessGuard.EnsureNoRunningProcess();
      EnsureSafeChildDirectory(parentDir, destDir);
      EnsureSafeChildDirectory(parentDir, tempPath);
      EnsureNotRunning(destDir);
      // The aside name is a prefix chosen by deleteSelfAfter plus the first 12 characters of a new
      // GUID, formatted with GetString76.
      string tempDestDir = Path.Combine(parentDir, (deleteSelfAfter ? StringTable.GetString216() : StringTable.GetString215()) + Guid.NewGuid().ToString(StringTable.GetString76()).Substring(0, 12));
      bool destExists = Directory.Exists(destDir);
      bool destRenamed = false, tempRenamed = false;
      try {
        if(destExists) {
          // Copying before any rename leaves the existing install untouched if the copy fails; the
          // finally block then removes tempPath.
          CopySharedDirectories(destDir, tempPath);
        }
        // Repeated because the copy can take long enough for the application to be started again.
        EnsureNotRunning(destDir);
        RunningProcessGuard.EnsureNoRunningProcess();
        if(destExists) {
          MoveDirectoryWithRetry(destDir, tempDestDir);
          destRenamed = true;
        }
        try {
          MoveDirectoryWithRetry(tempPath, destDir);
          tempRenamed = true;
          // cleanUp runs inside this try, so an exception from it also undoes the swap.
          cleanUp();
        }
        catch {
          // tempRenamed ensures only the tree moved in here is deleted, never the original
          // destDir.
          if(tempRenamed && Directory.Exists(destDir)) {
            RemoveDirectoryTree(parentDir, destDir);
          }
          // Resetting destRenamed records that the old tree is back in place.
          if(destRenamed) { MoveDirectoryWithRetry(tempDestDir, destDir); destRenamed = false; }
          throw;
        }
        if(destRenamed) {
          // Returning here still runs the finally block, but tempDestDir is kept.
          if(deleteSelfAfter) {
            Diagnostics.Log(StringTable.GetString217() + tempDestDir);
            return;
          }
          RemoveDirectoryTree(parentDir, tempDestDir);
        }
      }
      finally {
        // After a successful swap tempPath no longer exists, so this only removes what a failed or
        // early-ending run left behind.
        if(Directory.Exists(tempPath))
          RemoveDirectoryTree(parentDir, tempPath);
      }
    }
  }

  /// <summary>
  /// Reads a pointer file in parentDir, which CleanupAfterUpdate writes, naming a backup folder. If
  /// that folder is a direct child of parentDir, carries the GetString221 prefix used for backups
  /// in RunUpdate, and exists, the user is asked before its shared directories are copied into
  /// destDir.
  /// </summary>
  internal static void MigrateFromPointerFile(string parentDir, string destDir) {
    string pointerPath = Path.Combine(parentDir, StringTable.GetString218());
    if(!File.Exists(pointerPath)) return;
    if(!ElevationHelper.HasNoReparsePoints(pointerPath)) throw SafeFileOps.BuildIOException(StringTable.GetString219(), StringTable.GetString220(), pointerPath, 0);
    string snapPath = File.ReadAllText(pointerPath).Trim();
    // Throws when the file names anything other than a direct child of parentDir without reparse
    // points, rather than returning quietly.
    EnsureSafeChildDirectory(parentDir, snapPath);
    if(!Path.GetFileName(snapPath).StartsWith(StringTable.GetString221(), StringComparison.Ordinal) || !Directory.Exists(snapPath))
      return;
    if(MessageBox.Show(StringTable.GetString222() + snapPath + StringTable.GetString223(), StringTable.GetString224(), MessageBoxButtons.YesNo) == DialogResult.Yes)
      CopySharedDirectories(snapPath, destDir);
  }

  /// <summary>
  /// Each directory is checked against its own parent; shared names missing from sourceDir are
  /// skipped, and existing destination files are overwritten.
  /// </summary>
  internal static void CopySharedDirectories(string sourceDir, string destDir) {
    EnsureSafeChildDirectory(Path.GetDirectoryName(sourceDir), sourceDir);
    EnsureSafeChildDirectory(Path.GetDirectoryName(destDir), destDir);
    foreach(string name in SharedDirectories) {
      string subDir = Path.Combine(sourceDir, name);
      if(Directory.Exists(subDir)) CopyDirectoryWithAcl(subDir, Path.Combine(destDir, name));
    }
  }

  /// <summary>
  /// Builds a comparable text form of an ACL: the protection flag, then one entry per explicit and
  /// inherited rule with its identity as a SID, type, rights, inheritance, propagation and
  /// inherited flag. Sorting the entries makes rule order irrelevant.
  /// </summary>
  internal static string DescribeAccessRules(FileSystemSecurity security) {
    return security.AreAccessRulesProtected.ToString() + StringTable.GetString225() + string.Join(StringTable.GetString226(),
      security.GetAccessRules(true, true, typeof(SecurityIdentifier)).Cast<FileSystemAccessRule>()
        .Select(rule => rule.IdentityReference?.ToString() + StringTable.GetString225() + rule.AccessControlType.ToString() + StringTable.GetString225() + rule.FileSystemRights.ToString() + StringTable.GetString225() + rule.InheritanceFlags.ToString() + StringTable.GetString225() + rule.PropagationFlags.ToString() + StringTable.GetString225() + rule.IsInherited.ToString())
        .OrderBy(text => text));
  }

  private static void CopyDirectoryWithAcl(string dir, string result) {
    Directory.CreateDirectory(result);
    DirectorySecurity acl = new DirectorySecurity();
    // Only the Access section is copied; owner, group and audit settings of the new directory are
    // left as created.
    acl.SetSecurityDescriptorBinaryForm(Directory.GetAccessControl(dir).GetSecurityDescriptorBinaryForm(), AccessControlSections.Access);
    Directory.SetAccessControl(result, acl);
    // Inherited rules and IsInherited are part of the comparison, so a destination whose inherited
    // rules differ from the source's throws here, even after the copy.
    if(DescribeAccessRules(Directory.GetAccessControl(dir)) != DescribeAccessRules(Directory.GetAccessControl(result))) throw new IOException(StringTable.GetString227());
    foreach(string file in Directory.GetFiles(dir)) {
      string destFile = Path.Combine(result, Path.GetFileName(file));
      File.Copy(file, destFile, true);
      FileSecurity fileAcl = new FileSecurity();
      fileAcl.SetSecurityDescriptorBinaryForm(File.GetAccessControl(file).GetSecurityDescriptorBinaryForm(), AccessControlSections.Access);
      File.SetAccessControl(destFile, fileAcl);
      if(DescribeAccessRules(File.GetAccessControl(file)) != DescribeAccessRules(File.GetAccessControl(destFile))) throw new IOException(StringTable.GetString228());
      // Each copied file is compared with its source by SHA-256; a mismatch throws IOException.
      using(SHA256 sha = SHA256.Create())
        using(FileStream a = File.OpenRead(file), b = File.OpenRead(destFile))
          if(!sha.ComputeHash(a).SequenceEqual(sha.ComputeHash(b))) throw new IOException(StringTable.GetString229());
    }
    foreach(string subDir in Directory.GetDirectories(dir)) CopyDirectoryWithAcl(subDir, Path.Combine(result, Path.GetFileName(subDir)));
  }

  /// <summary>
  /// Two checks. First, a process record from WriteProcessRecordAndWait makes this throw when that
  /// process is alive with the same UTC start time, so a reused id is not counted. Second, any
  /// process whose executable lies under installDir throws DiagnosticIOException. A record over
  /// 8192 bytes, or one that fails to parse, becomes a wrapped IOException.
  /// </summary>
  internal static void EnsureNotRunning(string installDir) {
    string recordPath = Path.Combine(installDir, StringTable.GetString260(), StringTable.GetString261());
    if(File.Exists(recordPath)) {
      try {
        if(new FileInfo(recordPath).Length > 8192L) throw new InvalidDataException();
        Dictionary<string, object> record = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(recordPath));
        Process recorded = null;
        try {
          // GetProcessById throws ArgumentException when no process has that id; recorded then
          // stays null and the record counts as stale.
          recorded = Process.GetProcessById(Convert.ToInt32(record[StringTable.GetString231()]));
        }
        catch(ArgumentException) {
        }
        using(recorded) {
          if(recorded != null && !recorded.HasExited && recorded.StartTime.ToUniversalTime().Ticks == Convert.ToInt64(record[StringTable.GetString232()]))
            throw new IOException(StringTable.GetString233());
        }
      }
      catch(IOException) {
        // The still-running IOException passes unchanged; missing keys, bad JSON or failed
        // conversions fall to the next handler and are wrapped.
        throw;
      }
      catch(Exception ex) {
        throw new IOException(StringTable.GetString234(), ex);
      }
    }
    // Trailing backslashes are trimmed before GetString65 is appended, so C:\App\ and C:\App give
    // the same prefix.
    string prefix = Path.GetFullPath(installDir).TrimEnd('\\') + StringTable.GetString65();
    foreach(Process process in Process.GetProcesses()) {
      using(process) {
        string fileName;
        try {
          // Reading MainModule can throw, for example for processes this one cannot open; those
          // are skipped, not treated as running.
          fileName = process.MainModule.FileName;
        }
        catch {
          continue;
        }
        if(fileName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) throw new DiagnosticIOException(fileName);
      }
    }
  }

  /// <summary>
  /// Lookup order: the registered install directory if it exists; otherwise a shortcut whose target
  /// is named GetString126 in an existing folder; otherwise defaultDir.
  /// </summary>
  internal static string FindExistingInstall(string defaultDir, string shortcutPath) {
    using(RegistryKey key = Registry.CurrentUser.OpenSubKey(StringTable.GetString132())) {
      string registered = key == null ? null : key.GetValue(StringTable.GetString134()) as string;
      if(!string.IsNullOrEmpty(registered)) Diagnostics.Log(StringTable.GetString235() + registered);
      if(!string.IsNullOrEmpty(registered) && Directory.Exists(registered)) return NormalizeInstallDir(registered);
    }
    if(File.Exists(shortcutPath)) {
      string target = ShortcutHelper.ReadShortcut(shortcutPath).Path;
      if(Directory.Exists(Path.GetDirectoryName(target)) && string.Equals(Path.GetFileName(target), StringTable.GetString126(), StringComparison.OrdinalIgnoreCase))
        return NormalizeInstallDir(Path.GetDirectoryName(target));
      // A shortcut that exists but points elsewhere is an error, not a fall-through to defaultDir.
      throw new IOException(StringTable.GetString236());
    }
    return SafeFileOps.ResolveExistingPath(defaultDir, true);
  }

  /// <summary>
  /// Also requires a direct child without reparse points. LoadManifest's result is not used here,
  /// but any exception from it propagates to the caller.
  /// </summary>
  private static string NormalizeInstallDir(string installDir) {
    installDir = SafeFileOps.ResolveExistingPath(installDir, false);
    EnsureSafeChildDirectory(Path.GetDirectoryName(installDir), installDir);
    InstallationChecker.LoadManifest(installDir);
    return installDir;
  }

  /// <summary>
  /// Copies the uninstaller into the parent of the install directory and writes the per-user
  /// registry values. When the running assembly carries resource GetString69, it also stores its
  /// own path and SHA-256, which RunUpdate reads back as desktopCopyPath and desktopCopyHash.
  /// </summary>
  internal static void WriteUninstallRegistry(string packageDir, string shortcutPath) {
    string installDir = Path.GetDirectoryName(PackageInstaller.ResolveFinalPath(Path.Combine(packageDir, StringTable.GetString126())));
    string uninstallerPath = Path.Combine(Path.GetDirectoryName(installDir), StringTable.GetString237());
    // An existing uninstaller path that fails HasNoReparsePoints is refused, not overwritten.
    if(File.Exists(uninstallerPath) && !ElevationHelper.HasNoReparsePoints(uninstallerPath))
      throw SafeFileOps.BuildIOException(StringTable.GetString238(), StringTable.GetString239(), uninstallerPath, 0);
    File.Copy(Path.Combine(installDir, StringTable.GetString240()), uninstallerPath, true);
    using(RegistryKey key = Registry.CurrentUser.CreateSubKey(StringTable.GetString132())) {
      UpdateManifest manifest = UpdateManifest.Parse(File.ReadAllBytes(Path.Combine(packageDir, StringTable.GetString112())), false);
      key.SetValue(StringTable.GetString241(), StringTable.GetString194());
      key.SetValue(StringTable.GetString242(), manifest.Version);
      // Written as a QWORD, so the full 64-bit sequence is kept.
      key.SetValue(StringTable.GetString135(), manifest.Sequence, RegistryValueKind.QWord);
      key.SetValue(StringTable.GetString133(), manifest.Product);
      key.SetValue(StringTable.GetString134(), installDir);
      key.SetValue(StringTable.GetString243(), shortcutPath);
      key.SetValue(StringTable.GetString244(), StringTable.GetString82() + uninstallerPath + StringTable.GetString245());
      key.SetValue(StringTable.GetString246(), Path.Combine(installDir, StringTable.GetString126()));
      key.SetValue(StringTable.GetString247(), 1);
      key.SetValue(StringTable.GetString248(), 1);
      if(Assembly.GetExecutingAssembly().GetManifestResourceNames().Contains(StringTable.GetString69())) {
        key.SetValue(StringTable.GetString249(), Application.ExecutablePath);
        key.SetValue(StringTable.GetString250(), ElevationHelper.ComputeSha256(Application.ExecutablePath));
      }
    }
  }

  internal static void RunSetupProcess(string installDir) {
    string scriptPath = Path.Combine(installDir, StringTable.GetString251());
    if(!File.Exists(scriptPath)) throw new IOException(StringTable.GetString252());
    // GetString82 ends the installDir argument in the command line built below, so either path
    // containing it is refused.
    if(installDir.Contains(StringTable.GetString82()) || scriptPath.Contains(StringTable.GetString82()))
      throw new IOException(StringTable.GetString253());
    ProcessStartInfo startInfo = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), StringTable.GetString99()), StringTable.GetString254() + scriptPath + StringTable.GetString255() + installDir + StringTable.GetString82());
    startInfo.UseShellExecute = true;
    // Verb only takes effect because UseShellExecute is true.
    startInfo.Verb = StringTable.GetString256();
    startInfo.WindowStyle = ProcessWindowStyle.Hidden;
    using(Process process = Process.Start(startInfo)) {
      WriteProcessRecordAndWait(installDir, process, StringTable.GetString257());
      if(process.ExitCode != 0) throw new IOException(StringTable.GetString258());
    }
  }

  /// <summary>
  /// Returns at once when no process has that id, or when its start time differs, meaning the id
  /// was reused. Otherwise it waits up to 30 s and throws on timeout.
  /// </summary>
  internal static void WaitForProcessExit(int processId, long startTicks) {
    Process process;
    try {
      process = Process.GetProcessById(processId);
    }
    catch(ArgumentException) {
      return;
    }
    using(process) {
      if(process.StartTime.ToUniversalTime().Ticks != startTicks) return;
      if(!process.WaitForExit(30000)) throw new IOException(StringTable.GetString259());
    }
  }

  /// <summary>
  /// Writes the record that EnsureNotRunning reads, then waits up to 120 s. On timeout it throws
  /// and the record stays, so later checks still see the live process.
  /// </summary>
  internal static void WriteProcessRecordAndWait(string installDir, Process process, string label) {
    string recordDir = Path.Combine(installDir, StringTable.GetString260());
    Directory.CreateDirectory(recordDir);
    string recordPath = Path.Combine(recordDir, StringTable.GetString261());
    JavaScriptSerializer serializer = new JavaScriptSerializer();
    Dictionary<string, object> record = new Dictionary<string, object>();
    record[StringTable.GetString231()] = process.Id;
    record[StringTable.GetString232()] = process.StartTime.ToUniversalTime().Ticks;
    record["label"] = label;
    string json = serializer.Serialize(record);
    File.WriteAllText(recordPath, json, Encoding.UTF8);
    if(!process.WaitForExit(120000)) throw new IOException(label + StringTable.GetString262());
    // Deleted only if unchanged since it was written, so a record written meanwhile by another run
    // is kept.
    if(File.Exists(recordPath) && File.ReadAllText(recordPath) == json) File.Delete(recordPath);
  }

  /// <summary>
  /// On a nonzero exit, reads a result JSON under 128 KB for a message. Its name depends on
  /// elevated: GetString268 when elevated, otherwise GetString267. Any read failure, including a
  /// missing file, keeps the default message.
  /// </summary>
  private static void RunScript(string installDir, string arguments, bool elevated) {
    string scriptPath = Path.Combine(installDir, StringTable.GetString263());
    if(!File.Exists(scriptPath)) throw new IOException(StringTable.GetString264());
    ProcessStartInfo startInfo = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), StringTable.GetString99()), StringTable.GetString254() + scriptPath + StringTable.GetString265() + arguments) { UseShellExecute = true, WindowStyle = ProcessWindowStyle.Hidden };
    if(elevated) startInfo.Verb = StringTable.GetString256();
    using(Process process = Process.Start(startInfo)) {
      WriteProcessRecordAndWait(installDir, process, StringTable.GetString266());
      if(process.ExitCode != 0) {
        string resultPath = Path.Combine(installDir, elevated ? StringTable.GetString268() : StringTable.GetString267());
        string message = StringTable.GetString269();
        try {
          if(new FileInfo(resultPath).Length < 131072L) {
            Dictionary<string, object> result = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(resultPath));
            if(result.ContainsKey(StringTable.GetString270())) message = Convert.ToString(result[StringTable.GetString270()]);
          }
        }
        catch {
        }
        throw new IOException(StringTable.GetString271() + message + StringTable.GetString272() + resultPath);
      }
    }
  }

  internal static string ReadConfigSummary(string installDir, out string configPath, out string configHash) {
    string recordDir = Path.Combine(installDir, StringTable.GetString260());
    Directory.CreateDirectory(recordDir);
    configPath = Path.Combine(recordDir, StringTable.GetString273());
    // The script runs unelevated and writes its output to configPath, in the record directory
    // created above.
    RunScript(installDir, StringTable.GetString274() + configPath + StringTable.GetString82(), false);
    byte[] data = File.ReadAllBytes(configPath);
    // The 128 KB cap is checked only after the bytes are read; the hash is taken from this buffer,
    // so it covers the content the summary is built from.
    if(data.Length > 131072) throw new IOException(StringTable.GetString275());
    using(SHA256 sha = SHA256.Create())
      configHash = BitConverter.ToString(sha.ComputeHash(data)).Replace(StringTable.GetString70(), StringTable.GetString7());
    // Decodes as UTF-8 and strips a leading byte order mark before parsing.
    Dictionary<string, object> config = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(data).TrimStart('\uFEFF'));
    StringBuilder summary = new StringBuilder();
    int count = 0;
    // Entries of kind GetString278 are listed and counted; entries of kind GetString281 are listed
    // but not counted; other kinds are ignored. A missing key throws KeyNotFoundException.
    foreach(Dictionary<string, object> entry in (IEnumerable)config[StringTable.GetString276()]) {
      string kind = Convert.ToString(entry[StringTable.GetString277()]);
      if(kind == StringTable.GetString278()) {
        summary.AppendLine(StringTable.GetString279() + entry[StringTable.GetString280()]?.ToString());
        count++;
      }
      else if(kind == StringTable.GetString281()) {
        summary.AppendLine(StringTable.GetString282() + entry[StringTable.GetString280()]?.ToString());
      }
    }
    if(count == 0) summary.AppendLine(StringTable.GetString283());
    foreach(object item in (IEnumerable)config[StringTable.GetString284()]) {
      summary.AppendLine(StringTable.GetString285() + (item != null ? item.ToString() : null));
    }
    return summary.ToString();
  }

  /// <summary>
  /// Wraps the path in GetString93 and replaces inner GetString93 occurrences with GetString94. The
  /// hash must be exactly 64 hex characters, which is a SHA-256 digest of 32 bytes at two
  /// characters each.
  /// </summary>
  internal static string BuildRegistrationArgs(string filePath, string hash, int processId) {
    string quotedPath = StringTable.GetString93() + filePath.Replace(StringTable.GetString93(), StringTable.GetString94()) + StringTable.GetString93();
    if(hash.Length != 64 || hash.Any(c => !Uri.IsHexDigit(c))) throw new ArgumentException(StringTable.GetString286());
    return StringTable.GetString287() + processId.ToString() + StringTable.GetString288() + quotedPath + StringTable.GetString289() + hash + StringTable.GetString290();
  }

  /// <summary>
  /// Acts only when the running executable is the uninstaller copy in parentDir, the same file name
  /// WriteUninstallRegistry copies to. The script text is encoded as UTF-16LE Base64 and started
  /// without waiting for it.
  /// </summary>
  internal static void LaunchSelfCopy(string parentDir) {
    string currentExe = Application.ExecutablePath;
    string exePath = Path.Combine(parentDir, StringTable.GetString237());
    if(!string.Equals(Path.GetFullPath(currentExe), Path.GetFullPath(exePath), StringComparison.OrdinalIgnoreCase)) return;
    string hash;
    using(SHA256 sha = SHA256.Create())
      using(FileStream stream = File.OpenRead(exePath))
        hash = BitConverter.ToString(sha.ComputeHash(stream)).Replace(StringTable.GetString70(), StringTable.GetString7());
    string script = BuildRegistrationArgs(exePath, hash, Process.GetCurrentProcess().Id);
    string encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
    Process.Start(new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), StringTable.GetString99()), StringTable.GetString100() + encoded) { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden });
  }

  /// <summary>
  /// Order matters. The shared directories are backed up and the pointer file naming backupDir is
  /// written before the install tree is deleted, so MigrateFromPointerFile can restore them later.
  /// The shortcut is deleted only if it targets the installed executable or the desktop copy. The
  /// desktop copy is deleted only if it sits directly in the Desktop folder, has no reparse points
  /// and matches its stored hash.
  /// </summary>
  internal static void CleanupAfterUpdate(string installDir, string shortcutPath, string desktopCopyPath, string desktopCopyHash, string backupDir) {
    string parentDir = Path.GetDirectoryName(installDir);
    EnsureNotRunning(installDir);
    EnsureSafeChildDirectory(parentDir, installDir);
    EnsureSafeChildDirectory(parentDir, backupDir);
    CopySharedDirectories(installDir, backupDir);
    File.WriteAllText(Path.Combine(parentDir, StringTable.GetString218()), backupDir);
    RemoveDirectoryTree(parentDir, installDir);
    if(!string.IsNullOrEmpty(shortcutPath) && File.Exists(shortcutPath)) {
      string target = ShortcutHelper.ReadShortcut(shortcutPath).Path;
      if(string.Equals(target, Path.Combine(installDir, StringTable.GetString126()), StringComparison.OrdinalIgnoreCase)
        || !string.IsNullOrEmpty(desktopCopyPath) && string.Equals(target, desktopCopyPath, StringComparison.OrdinalIgnoreCase))
        File.Delete(shortcutPath);
    }
    if(!string.IsNullOrEmpty(desktopCopyPath) && File.Exists(desktopCopyPath)
      && string.Equals(Path.GetDirectoryName(Path.GetFullPath(desktopCopyPath)), Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), StringComparison.OrdinalIgnoreCase)
      && ElevationHelper.HasNoReparsePoints(desktopCopyPath)
      && string.Equals(ElevationHelper.ComputeSha256(desktopCopyPath), desktopCopyHash, StringComparison.OrdinalIgnoreCase))
      File.Delete(desktopCopyPath);
    // Passing false means a key that is already gone does not throw.
    Registry.CurrentUser.DeleteSubKeyTree(StringTable.GetString132(), false);
  }

  /// <summary>
  /// Returns 0 on success, 2 when the user declines, and 3 after showing any error.
  /// </summary>
  internal static int RunUpdate() {
    try {
      string installDir, shortcutPath, desktopCopyPath, desktopCopyHash, parentDir, backupDir, configPath, configHash, summary;
      using(RegistryKey key = Registry.CurrentUser.OpenSubKey(StringTable.GetString132())) {
        if(key == null) throw new IOException(StringTable.GetString291());
        installDir = NormalizeInstallDir((string)key.GetValue(StringTable.GetString134()));
        shortcutPath = key.GetValue(StringTable.GetString243()) as string;
        desktopCopyPath = key.GetValue(StringTable.GetString249()) as string;
        desktopCopyHash = key.GetValue(StringTable.GetString250()) as string;
      }
      parentDir = Path.GetDirectoryName(installDir);
      // The backup name is the GetString221 prefix plus the local time formatted with GetString52.
      backupDir = Path.Combine(parentDir, StringTable.GetString221() + DateTime.Now.ToString(StringTable.GetString52()));
      EnsureNotRunning(installDir);
      EnsureSafeChildDirectory(parentDir, installDir);
      summary = ReadConfigSummary(installDir, out configPath, out configHash);
      if(MessageBox.Show(StringTable.GetString292() + summary + StringTable.GetString293() + backupDir + StringTable.GetString294(), StringTable.GetString295(), MessageBoxButtons.YesNo) != DialogResult.Yes)
        return 2;
      // The checks are repeated under the lock because the dialog may stay open for any length of
      // time.
      using(new SafeFileOps.PathHandleLock(parentDir)) {
        EnsureNotRunning(installDir);
        EnsureSafeChildDirectory(parentDir, installDir);
        EnsureSafeChildDirectory(parentDir, backupDir);
        // The elevated run receives the same configPath and its hash that the summary shown to the
        // user was built from, plus the elevated result path that RunScript reads on failure.
        RunScript(installDir, StringTable.GetString296() + configPath + StringTable.GetString297() + configHash + StringTable.GetString298() + Path.Combine(installDir, StringTable.GetString268()) + StringTable.GetString82(), true);
        CleanupAfterUpdate(installDir, shortcutPath, desktopCopyPath, desktopCopyHash, backupDir);
        MessageBox.Show(StringTable.GetString299() + summary + StringTable.GetString300() + backupDir + StringTable.GetString301(), StringTable.GetString302());
        try {
          // A failed launch only shows a message; the update still returns 0.
          LaunchSelfCopy(parentDir);
        }
        catch {
          MessageBox.Show(StringTable.GetString303() + Path.Combine(parentDir, StringTable.GetString237()), StringTable.GetString304());
        }
      }
      return 0;
    }
    catch(Exception ex) {
      Diagnostics.ShowError(ex, StringTable.GetString305());
      return 3;
    }
  }

  /// <summary>
  /// Five names; GetString260 is also the directory holding process records and the config output.
  /// </summary>
  private static readonly string[] SharedDirectories = new string[] { StringTable.GetString306(), StringTable.GetString260(), StringTable.GetString307(), StringTable.GetString308(), StringTable.GetString309() };
}
}
