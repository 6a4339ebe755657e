using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using App.Strings;
namespace App.Signatures
{
    /// <summary>
    /// Keeps the update notice's state under the install folder: the saved pair of builds, a lock
    /// entry per key, and a receipt.
    /// </summary>
    internal static class RecordCache
    {
        /// <summary>
        /// The limit is checked both as UTF-8 bytes or file length and as the serializer's
        /// MaxJsonLength.
        /// </summary>
        private const int MaxJsonBytes = 32 * 1024;
        /// <summary>
        /// These are the lock paths reserved by this process. IsCached treats them as cached even
        /// if writing the lock file failed. Access is guarded by locking the set itself.
        /// </summary>
        private static readonly HashSet<string> ReservedEntries = new HashSet<string>();
        private static JavaScriptSerializer CreateSerializer()
        {
            // RecursionLimit bounds how deeply nested the parsed JSON may be.
            return new JavaScriptSerializer { MaxJsonLength = MaxJsonBytes, RecursionLimit = 12 };
        }
        private static string ReadString(Dictionary<string, object> values, string key, int maxLength)
        {
            object raw;
            if (!values.TryGetValue(key, out raw) || !(raw is string)) throw new InvalidDataException();
            string text = (string)raw;
            // Empty text, overlong text, and control characters other than newline, carriage
            // return and tab are refused.
            if (text.Length == 0 || text.Length > maxLength || text.Any(c => char.IsControl(c) && c != '\n' && c != '\r' && c != '\t'))
                throw new InvalidDataException();
            return text;
        }
        internal static NumberedMessage ParseRecord(string json, string projectId, string channel, int build, string version)
        {
            // A leading BOM is dropped before parsing.
            if (json == null || Encoding.UTF8.GetByteCount(json) > MaxJsonBytes) throw new InvalidDataException();
            Dictionary<string, object> values = CreateSerializer().Deserialize<Dictionary<string, object>>(json.TrimStart('\uFEFF'));
            // The format version must be 1. Every identifying field must equal what the caller
            // expects, and the build must be positive.
            if (values == null || Convert.ToInt32(values[StringTable.GetString311()]) != 1 || ReadString(values, StringTable.GetString312(), 80) != projectId || ReadString(values, StringTable.GetString107(), 30) != channel || Convert.ToInt32(values[StringTable.GetString104()]) != build || build <= 0 || ReadString(values, StringTable.GetString106(), 30) != version)
                throw new InvalidDataException();
            // JavaScriptSerializer yields JSON arrays as ArrayList. Between 1 and 12 items are
            // allowed.
            ArrayList fileList = values[StringTable.GetString276()] as ArrayList;
            if (fileList == null || fileList.Count < 1 || fileList.Count > 12) throw new InvalidDataException();
            // Items that are not strings become null and are refused just below.
            string[] files = fileList.Cast<object>().Select(item => item as string).ToArray();
            if (files.Any(file => string.IsNullOrWhiteSpace(file) || file.Length > 1400 || file.Any(c => char.IsControl(c) && c != '\n' && c != '\r' && c != '\t')))
                throw new InvalidDataException();
            // Json keeps the original text, so WriteReceipt can store the record verbatim.
            return new NumberedMessage { ProjectId = projectId, Channel = channel, Build = build, Version = version, Caption = ReadString(values, StringTable.GetString313(), 32), Footer = ReadString(values, StringTable.GetString314(), 800), Items = files, Json = json };
        }
        private static string ReadSmallFile(string path)
        {
            // The size is checked before reading, so an oversized file is never loaded. A missing
            // file counts as invalid data.
            if (!File.Exists(path) || new FileInfo(path).Length > MaxJsonBytes) throw new InvalidDataException();
            return File.ReadAllText(path, Encoding.UTF8);
        }
        internal static NumberedMessage TryLoadRecord(string directory, string projectId, string channel, int build, string version)
        { try { return ParseRecord(ReadSmallFile(Path.Combine(directory, StringTable.GetString315())), projectId, channel, build, version); } catch { return null; } }
        private static string BuildKey(string projectId, string channel, int build)
        {
            // Only two projects and two channels are accepted, each project mapping to its own
            // prefix. A non-positive build throws.
            if (projectId != StringTable.GetString316() && projectId != StringTable.GetString109()) throw new InvalidDataException();
            if ((channel != StringTable.GetString115() && channel != StringTable.GetString108()) || build <= 0) throw new InvalidDataException();
            return (projectId == StringTable.GetString316() ? StringTable.GetString318() : StringTable.GetString317()) + StringTable.GetString70() + channel + StringTable.GetString70() + build.ToString();
        }
        private static string GetLockDirectory(string root)
        { return Path.Combine(root, StringTable.GetString260(), StringTable.GetString319()); }
        private static string GetEntryPath(string root, NumberedMessage record, string suffix)
        { return Path.Combine(GetLockDirectory(root), BuildKey(record.ProjectId, record.Channel, record.Build) + suffix); }
        private static void EnsureNoReparsePoints(string path)
        {
            // Walks from the file's folder up to the root and refuses any existing ancestor that
            // is a reparse point, then checks the file itself.
            for (DirectoryInfo dir = new DirectoryInfo(Path.GetDirectoryName(Path.GetFullPath(path))); dir != null; dir = dir.Parent)
                if (dir.Exists && (dir.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException();
            if (File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new IOException();
        }
        private static void WriteAtomic(string path, string content)
        {
            EnsureNoReparsePoints(path);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The temporary file sits beside the target, so the Replace or Move below stays within
            // one folder.
            string tempPath = path + StringTable.GetString320() + Guid.NewGuid().ToString(StringTable.GetString76()) + StringTable.GetString321();
            try
            {
                File.WriteAllText(tempPath, content, new UTF8Encoding(false));
                // File.Replace needs an existing destination and File.Move needs an absent one,
                // hence the branch.
                if (File.Exists(path)) File.Replace(tempPath, path, null);
                else File.Move(tempPath, path);
            }
            finally { if (File.Exists(tempPath)) File.Delete(tempPath); }
        }
        internal static bool IsCached(string root, NumberedMessage record)
        {
            string lockPath = GetEntryPath(root, record, StringTable.GetString322());
            // An in-memory reservation counts first.
            lock (ReservedEntries) if (ReservedEntries.Contains(lockPath)) return true;
            // The lock file must hold exactly its own key. A missing or unreadable file means not
            // cached.
            try { return File.ReadAllText(lockPath) == BuildKey(record.ProjectId, record.Channel, record.Build); } catch { return false; }
        }
        internal static bool ProbeWritable(string root, NumberedMessage record)
        {
            // A unique suffix keeps probes apart from the lock entry and from each other.
            string probePath = GetEntryPath(root, record, StringTable.GetString323() + Guid.NewGuid().ToString(StringTable.GetString76()));
            // A throwaway write and delete goes through the same reparse-point checks and folder
            // creation that WriteAtomic applies to the lock entry.
            try { WriteAtomic(probePath, StringTable.GetString324()); File.Delete(probePath); return true; }
            catch { return false; }
        }
        internal static bool ReserveEntry(string root, NumberedMessage record)
        {
            string lockPath = GetEntryPath(root, record, StringTable.GetString322());
            // The path is added before writing, so even when the write fails IsCached stays true
            // for the rest of the process.
            lock (ReservedEntries) ReservedEntries.Add(lockPath);
            try { WriteAtomic(lockPath, BuildKey(record.ProjectId, record.Channel, record.Build)); return true; }
            catch { return false; }
        }
        internal static void SaveRecord(string root, string projectId, string channel, long sourceBuild, long targetBuild, string version)
        {
            try
            {
                // Only a real upgrade within int range is saved. For example, 41 to 42 is saved,
                // but 0 to 42 and 42 to 42 are skipped.
                if (sourceBuild <= 0 || targetBuild <= sourceBuild || targetBuild > int.MaxValue) return;
                NumberedMessage record = TryLoadRecord(root, projectId, channel, (int)targetBuild, version);
                // The record file for the target build must parse, and an already cached key is
                // skipped.
                if (record == null || IsCached(root, record)) return;
                WriteAtomic(GetEntryPath(root, record, StringTable.GetString325()), CreateSerializer().Serialize(new StoredRecord<int, string, string, long, long>(1, projectId, channel, sourceBuild, targetBuild)));
            }
            catch { }
        }
        internal static bool VerifyStored(string root, NumberedMessage record)
        {
            // A null or already cached record is refused without touching disk.
            if (record == null || IsCached(root, record)) return false;
            try
            {
                Dictionary<string, object> values = CreateSerializer().Deserialize<Dictionary<string, object>>(ReadSmallFile(GetEntryPath(root, record, StringTable.GetString325())));
                // The saved source must be positive and below the record's build, and the saved
                // target must equal that build.
                return Convert.ToInt32(values[StringTable.GetString311()]) == 1 && Convert.ToString(values[StringTable.GetString312()]) == record.ProjectId && Convert.ToString(values[StringTable.GetString107()]) == record.Channel &&
                    Convert.ToInt64(values[StringTable.GetString326()]) > 0 && Convert.ToInt64(values[StringTable.GetString326()]) < record.Build && Convert.ToInt64(values[StringTable.GetString327()]) == record.Build;
            }
            catch { return false; }
        }
        internal static NumberedMessage LoadRecord(string root, string projectId, string channel, int build, string version, string expectedHash)
        { try { return ParseVerifiedRecord(ReadSmallFile(Path.Combine(GetLockDirectory(root), BuildKey(projectId, channel, build) + StringTable.GetString328())), projectId, channel, build, version, expectedHash); } catch { return null; } }
        internal static NumberedMessage ParseVerifiedRecord(string json, string projectId, string channel, int build, string version, string expectedHash)
        {
            if (json == null || Encoding.UTF8.GetByteCount(json) > MaxJsonBytes) throw new InvalidDataException();
            Dictionary<string, object> values = CreateSerializer().Deserialize<Dictionary<string, object>>(json.TrimStart('\uFEFF'));
            // The hash compare ignores case, so upper- and lower-case hex both match.
            if (Convert.ToInt32(values[StringTable.GetString311()]) != 1 || !string.Equals(ReadString(values, StringTable.GetString122(), 64), expectedHash, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException();
            // The embedded record goes through every ParseRecord check again against the caller's
            // expectations.
            return ParseRecord(ReadString(values, StringTable.GetString329(), MaxJsonBytes), projectId, channel, build, version);
        }
        internal static void WriteReceipt(string root, NumberedMessage record, string hash)
        { try { WriteAtomic(GetEntryPath(root, record, StringTable.GetString328()), CreateSerializer().Serialize(new StoredReceipt<int, string, string>(1, hash, record.Json))); } catch { } }
    }
    /// <summary>The stored form of a saved record: version, project, channel and the two builds.</summary>
    internal sealed class StoredRecord<T1, T2, T3, T4, T5> : Dictionary<string, object>
    {
        /// <summary>
        /// These keys are the ones VerifyStored reads back.
        /// </summary>
        internal StoredRecord(T1 version, T2 projectId, T3 channel, T4 sourceBuild, T5 targetBuild)
        {
            this[StringTable.GetString311()] = version;
            this[StringTable.GetString312()] = projectId;
            this[StringTable.GetString107()] = channel;
            this[StringTable.GetString326()] = sourceBuild;
            this[StringTable.GetString327()] = targetBuild;
        }
    }
    /// <summary>The stored form of a receipt: version, package hash and the record's JSON.</summary>
    internal sealed class StoredReceipt<T1, T2, T3> : Dictionary<string, object>
    {
        /// <summary>
        /// These keys are the ones ParseVerifiedRecord reads back.
        /// </summary>
        internal StoredReceipt(T1 version, T2 hash, T3 json)
        {
            this[StringTable.GetString311()] = version;
            this[StringTable.GetString122()] = hash;
            this[StringTable.GetString329()] = json;
        }
    }
}
