/*
 * Creates and reads Windows shell shortcut files through the Shell's COM ShellLink object, using
 * its IShellLinkW interface for fields and IPersistFile for saving and loading. Each call makes
 * its own COM object and releases it in a finally block, even when a COM call throws. ReadShortcut
 * returns the target path, description, working directory, arguments and show command in a
 * ShortcutInfo.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using App.Strings;

namespace App.Signatures {

internal static class ShortcutHelper {
  internal static void CreateShortcut(string shortcutPath, string targetPath, string workingDirectory, string iconPath) {
    object link = new ShellLink();
    try {
      IShortcutLink shortcut = (IShortcutLink)link;
      shortcut.SetPath(targetPath);
      shortcut.SetWorkingDirectory(workingDirectory);
      shortcut.SetArguments(StringTable.GetString7());
      shortcut.SetIconLocation(iconPath, 0);
      // 1 is SW_SHOWNORMAL.
      shortcut.SetShowCommand(1);
      ((IPersistFile)link).Save(shortcutPath, true);
    }
    finally {
      Marshal.FinalReleaseComObject(link);
    }
  }

  internal static ShortcutInfo ReadShortcut(string shortcutPath) {
    object link = new ShellLink();
    try {
      ((IPersistFile)link).Load(shortcutPath, 0);
      IShortcutLink shortcut = (IShortcutLink)link;
      // One 32768-character buffer is reused for every field and cleared between reads; its
      // capacity is passed as the maximum length.
      StringBuilder buffer = new StringBuilder(32768);
      ShortcutInfo info = new ShortcutInfo();
      // Flag 4 is SLGP_RAWPATH, so the path comes back as stored, without environment variables
      // expanded.
      shortcut.GetPath(buffer, buffer.Capacity, IntPtr.Zero, 4u);
      info.Path = buffer.ToString();
      buffer.Clear();
      shortcut.GetDescription(buffer, buffer.Capacity);
      info.Description = buffer.ToString();
      buffer.Clear();
      shortcut.GetWorkingDirectory(buffer, buffer.Capacity);
      info.WorkingDirectory = buffer.ToString();
      buffer.Clear();
      shortcut.GetArguments(buffer, buffer.Capacity);
      info.Arguments = buffer.ToString();
      int value;
      shortcut.GetShowCommand(out value);
      info.ShowCommand = value;
      return info;
    }
    finally {
      Marshal.FinalReleaseComObject(link);
    }
  }

  internal sealed class ShortcutInfo {
    internal string Path;
    internal string Description;
    internal string WorkingDirectory;
    internal string Arguments;
    internal int ShowCommand;
  }

  [ComImport]
  [Guid("00021401-0000-0000-C000-000000000046")]
  private class ShellLink {
  }

  /// <summary>
  /// The methods must keep the IShellLinkW vtable order; adding, removing or reordering any of them
  /// would make calls reach the wrong native method.
  /// </summary>
  [ComImport]
  [Guid("000214F9-0000-0000-C000-000000000046")]
  [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  private interface IShortcutLink {
    void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder file, int maxPath, IntPtr findData, uint flags);
    void GetIdList(out IntPtr idList);
    void SetIdList(IntPtr idList);
    void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder name, int maxName);
    void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
    void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder dir, int maxPath);
    void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string dir);
    void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder args, int maxPath);
    void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string args);
    void GetHotkey(out short hotkey);
    void SetHotkey(short hotkey);
    void GetShowCommand(out int showCommand);
    void SetShowCommand(int showCommand);
    void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder iconPath, int maxPath, out int iconIndex);
    void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string iconPath, int iconIndex);
    void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string relativePath, uint reserved);
    void Resolve(IntPtr hwnd, uint flags);
    void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
  }
}
}
