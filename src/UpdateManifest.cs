/*
 * Turns UTF-8 JSON bytes into an UpdateManifest. A leading byte-order mark is trimmed, the text is
 * deserialized to a dictionary, and three string fields and an integer sequence are read under
 * string-table keys. JSON that is null, a missing key or a wrong value type all end in
 * InvalidDataException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using App.Strings;

namespace App.Signatures
{
    sealed class UpdateManifest
    {
        internal string Product { get; private set; }
        internal string Channel { get; private set; }
        internal string Version { get; private set; }
        internal long Sequence { get; private set; }

        // Both callers pass false for the second argument; it changes nothing.
        internal static UpdateManifest Parse(byte[] data, bool reserved)
        {
            Dictionary<string, object> values = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(data).TrimStart('\uFEFF'));
            object sequence;
            // The sequence must deserialize as int or long, so a quoted or fractional number is
            // refused. Convert.ToInt64 then widens an int, so 42 becomes 42L.
            if (values == null || !values.TryGetValue(StringTable.GetString104(), out sequence) || !(sequence is int || sequence is long)) throw new InvalidDataException();
            return new UpdateManifest
            {
                Product = ReadText(values, StringTable.GetString312()),
                Channel = ReadText(values, StringTable.GetString107()),
                Version = ReadText(values, StringTable.GetString106()),
                Sequence = Convert.ToInt64(sequence)
            };
        }

        static string ReadText(Dictionary<string, object> values, string key)
        {
            object value;
            // A key that is present but holds null or a non-string value is refused the same way
            // as a missing key.
            if (!values.TryGetValue(key, out value) || !(value is string)) throw new InvalidDataException();
            return (string)value;
        }
    }
}
