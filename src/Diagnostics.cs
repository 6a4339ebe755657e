using System;
using System.IO;
using System.Windows.Forms;
using App.Strings;

namespace App.Signatures
{
    static class Diagnostics
    {
        internal static void Log(string message)
        {
            try
            {
                // Appends one line per call, stamped with the round-trip ("o") local time, to a
                // fixed file in the user's temp folder.
                File.AppendAllText(Path.Combine(Path.GetTempPath(), "installer.log"), DateTime.Now.ToString("o") + " " + message + Environment.NewLine);
            }
            catch
            {
                // Logging never stops the caller.
            }
        }

        internal static void ShowError(Exception ex, string caption)
        {
            // The full exception, with its stack trace, goes to the log, while the dialog shows
            // only the message.
            Log(ex.ToString());
            MessageBox.Show(ex.Message, caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    sealed class DiagnosticIOException : IOException
    {
        internal DiagnosticIOException(string fileName) : base(StringTable.GetString233() + " " + fileName) { }
    }
}
