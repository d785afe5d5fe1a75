/*
 * Finds the parent of the current process. It takes a Toolhelp snapshot of all processes, walks it
 * to the current process's entry, reads the parent id, and wraps that id in a Process. The static
 * properties expose the parent's name, id, full path, file name and folder. Each property starts a
 * fresh lookup, and each falls back to an empty string or -1 when no parent is found.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace Ru.RenleRen.Support.SupportLibs
{
  public class ParentProcess
  {

    /// <summary>
    /// Gets the name of the parent process.
    /// </summary>
    public static string ProcessName
    {
      get { return ParentProcess.GetParentProcess()?.ProcessName ?? string.Empty; }
    }

    /// <summary>
    /// Gets the id of the parent process.
    /// </summary>
    public static int ProcessId
    {
      // -1 signals that no parent process was found.
      get { return ParentProcess.GetParentProcess()?.Id ?? -1; }
    }

    /// <summary>
    /// Gets the full file path of the parent process.
    /// </summary>
    public static string FullPath
    {
      get { return ParentProcess.GetParentProcess()?.MainModule?.FileName ?? string.Empty; }
    }


    /// <summary>
    /// Gets the file name.
    /// </summary>
    public static string FileName
    {
      get { return Path.GetFileName(ParentProcess.FullPath); }
    }

    /// <summary>
    /// Gets the directory name.
    /// </summary>
    public static string DirectoryName
    {
      // An empty path yields an empty string, and any trailing directory separator is removed.
      get { return (Path.GetDirectoryName(ParentProcess.FullPath) ?? string.Empty).TrimEnd(Path.DirectorySeparatorChar); }
    }

    const uint TH32CS_SNAPPROCESS = 0x00000002;

    /// <summary>
    /// Field order and types must match the Win32 PROCESSENTRY32 layout for the marshaller.
    /// szExeFile is a fixed 260-character buffer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    public struct PROCESSENTRY32
    {
      public uint dwSize;
      public uint cntUsage;
      public uint th32ProcessID;
      public IntPtr th32DefaultHeapID;
      public uint th32ModuleID;
      public uint cntThreads;
      public uint th32ParentProcessID;
      public int pcPriClassBase;
      public uint dwFlags;
      [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
      public string szExeFile;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern IntPtr CreateToolhelp32Snapshot(uint dwFlags, uint th32ProcessID);

    [DllImport("kernel32.dll")]
    static extern bool Process32First(IntPtr hSnapshot, ref PROCESSENTRY32 lppe);

    [DllImport("kernel32.dll")]
    static extern bool Process32Next(IntPtr hSnapshot, ref PROCESSENTRY32 lppe);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool CloseHandle(IntPtr hObject);

    /// <summary>
    /// Gets the parent process of current process.
    /// </summary>
    /// <returns>Parent Process</returns>
    public static Process GetParentProcess()
    {
      Int32 ppid = 0;
      Int32 pid = Process.GetCurrentProcess().Id;

      IntPtr hSnapshot = CreateToolhelp32Snapshot(TH32CS_SNAPPROCESS, 0);
      if (hSnapshot == IntPtr.Zero)
      {
        return null;
      }

      PROCESSENTRY32 procInfo = new PROCESSENTRY32();
      // dwSize must hold the struct size before Process32First, or the call does not fill the
      // entry.
      procInfo.dwSize = (UInt32)(Marshal.SizeOf(typeof(PROCESSENTRY32)));

      if (!Process32First(hSnapshot, ref procInfo))
      {
        CloseHandle(hSnapshot);
        return null;
      }

      // The walk stops at the first entry with a parent id, or when the entries run out. A parent
      // id of 0 counts as not found and leads to null.
      do
      {
        if (pid == procInfo.th32ProcessID)
        {
          ppid = (Int32)procInfo.th32ParentProcessID;
        }
      }
      while (ppid == 0 && Process32Next(hSnapshot, ref procInfo));
      
      // The snapshot handle is closed on both the found and not-found paths.
      CloseHandle(hSnapshot);

      if (ppid > 0)
      {
        // Process.GetProcessById throws ArgumentException if no process with that id is running,
        // for example when the parent has already exited.
        return Process.GetProcessById(ppid);
      }
      else
      {
        return null;
      }
    }

  }

}
