using System;

namespace App.Signatures
{
    internal static class Program
    {
        /// <summary>Installs with no argument; the uninstall entry's command line carries one.</summary>
        [STAThread]
        private static int Main(string[] args)
        {
            // Any argument, whatever its value, selects RunUpdate; result becomes exit code.
            return args.Length == 0 ? PackageInstaller.Install() : InstallerCore.RunUpdate();
        }
    }
}
