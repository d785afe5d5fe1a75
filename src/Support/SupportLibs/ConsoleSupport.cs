/*
 * Manages the Windows console through kernel32 and user32 calls. Attach joins the console of the
 * parent process if it has one. Hide hides the console window only when this process owns it. Free
 * detaches from whatever console is attached.
 */
using Ru.RenleRen.Helpers;
using System;
using System.Runtime.InteropServices;

namespace Ru.RenleRen.Support.SupportLibs
{
  public static class ConsoleSupport
  {

    [DllImport("kernel32.dll")]
    static extern IntPtr GetConsoleWindow();

    [return: MarshalAs(UnmanagedType.Bool)]
    [DllImport("Kernel32.dll", SetLastError = true)]
    static extern bool AllocConsole();

    [return: MarshalAs(UnmanagedType.Bool)]
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool AttachConsole(Int32 lpdwProcessId);

    [return: MarshalAs(UnmanagedType.Bool)]
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool FreeConsole();

    [DllImport("user32.dll", SetLastError = true)]
    static extern UInt32 GetWindowThreadProcessId(IntPtr hWnd, out Int32 lpdwProcessId);

    [DllImport("user32.dll")]
    static extern bool ShowWindow(IntPtr hWnd, Int32 nCmdShow);

    const Int32 SW_HIDE = 0;
    const Int32 SW_SHOW = 5;

    public static bool Attach()
    {
      Boolean inheritConsole = false;
      var parent = ParentProcess.GetParentProcess();
      if (GenericHelpers.IsNotNull(parent))
      {
        // Reports false when no parent is found or AttachConsole fails, for example when the
        // parent has no console.
        inheritConsole = AttachConsole(parent.Id);
      }
      return inheritConsole;
    }

    public static bool Hide()
    {
      IntPtr consoleWindow = GetConsoleWindow();
      GetWindowThreadProcessId(consoleWindow, out int consoleProcId);
      // The window's owning process id equals this process only when the console belongs to this
      // process. A console shared with a parent is left visible, and the return value tells
      // whether hiding happened.
      if (consoleProcId == System.Diagnostics.Process.GetCurrentProcess().Id)
      {
        ShowWindow(consoleWindow, (SW_HIDE));
      }
      return consoleProcId == System.Diagnostics.Process.GetCurrentProcess().Id;
    }

    public static bool Free()
    {
      return FreeConsole();
    }

  }

}
