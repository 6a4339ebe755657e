/*
 * Throws ProcessRunningException, an IOException with a string-table message, while any process
 * under a string-table name is still running.
 */
using System;
using System.Diagnostics;
using System.IO;
using App.Strings;

namespace App.Signatures
{
    sealed class ProcessRunningException : IOException
    {
        internal ProcessRunningException() : base(StringTable.GetString161()) { }
    }
    static class RunningProcessGuard
    {
        internal static void EnsureNoRunningProcess()
        {
            Process[] processes = Process.GetProcessesByName(StringTable.GetString162());
            try
            {
                foreach (Process process in processes)
                {
                    bool running;
                    // A process whose exit state cannot be read is skipped, not counted as
                    // running.
                    try { running = !process.HasExited; } catch (InvalidOperationException) { continue; }
                    if (running) throw new ProcessRunningException();
                }
            }
            finally
            {
                // This runs on the throwing path too, so every Process from the lookup is
                // disposed.
                foreach (Process process in processes) process.Dispose();
            }
        }
    }
}
