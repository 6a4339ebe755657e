/*
 * Test helpers that build files on disk. NewDir gives a fresh random folder under the temp path,
 * Json serializes with JavaScriptSerializer, and WritePe writes a minimal PE stub. NewInstall
 * combines the others into a folder with a saved managed assembly under the main name, three PE
 * stubs and a manifest whose channel is string entry 115.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Web.Script.Serialization;
using App.Strings;

namespace App.Signatures.Tests
{
    static class Fixture
    {
        internal static string NewDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            return dir;
        }

        internal static string Json(object value)
        {
            return new JavaScriptSerializer().Serialize(value);
        }

        // The smallest file IsPeFile accepts: the DOS signature, the header offset 64, the PE signature.
        internal static void WritePe(string path)
        {
            byte[] data = new byte[68];
            data[0] = (byte)'M';
            data[1] = (byte)'Z';
            // Only the low byte of the four-byte offset at 60 is set. The 68-byte array leaves
            // room for the full four-byte signature at 64 to 67, whose last two bytes stay zero.
            data[60] = 64;
            data[64] = (byte)'P';
            data[65] = (byte)'E';
            File.WriteAllBytes(path, data);
        }

        internal static void WriteManifest(string dir, string channel)
        {
            File.WriteAllText(Path.Combine(dir, StringTable.GetString112()), Json(new Dictionary<string, object>
            {
                { StringTable.GetString312(), StringTable.GetString109() },
                { StringTable.GetString107(), channel },
                { StringTable.GetString106(), "1.0" },
                { StringTable.GetString104(), 42 }
            }));
        }

        /// <summary>A folder that IsValidInstallation accepts, with a manifest for the right channel.</summary>
        internal static string NewInstall(string dir)
        {
            Directory.CreateDirectory(dir);
            // A real, empty dynamic assembly is saved into dir, so the main file is a managed
            // image, unlike the PE stubs written next.
            AssemblyBuilder assembly = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName(StringTable.GetString127()), AssemblyBuilderAccess.Save, dir);
            assembly.DefineDynamicModule(StringTable.GetString127(), "main.dll");
            assembly.Save("main.dll");
            // The assembly is saved as main.dll first and then moved to the file name the checker
            // expects.
            File.Move(Path.Combine(dir, "main.dll"), Path.Combine(dir, StringTable.GetString126()));
            foreach (string name in new[] { StringTable.GetString128(), StringTable.GetString129(), StringTable.GetString130() })
                WritePe(Path.Combine(dir, name));
            WriteManifest(dir, StringTable.GetString115());
            return dir;
        }
    }
}
