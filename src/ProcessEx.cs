using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.LocalWin32;
using static Microsoft.LocalWin32.Win32;

namespace TicketDbg
{
  static class ProcessEx
  {
    /// <summary>A WOW64 process is I386, else the machine of the OS</summary>
    public static IMAGE_FILE_MACHINE GetArchitecture(uint pid)
    {
      using (var process = Process.GetProcessById((int)pid))
      {
        bool wow64;
        if (Win32.IsWow64Process(process.Handle, out wow64) && wow64)
        {
          return IMAGE_FILE_MACHINE.IMAGE_FILE_MACHINE_I386;
        }
      }
      return Environment.Is64BitOperatingSystem ? IMAGE_FILE_MACHINE.IMAGE_FILE_MACHINE_AMD64 : IMAGE_FILE_MACHINE.IMAGE_FILE_MACHINE_I386;
    }

    public static List<PROCESSENTRY32W> GetProcessSnapshot()
    {
      var processes = new List<PROCESSENTRY32W>();
      IntPtr snapshot = Win32.CreateToolhelp32Snapshot(TH32CS_SNAPPROCESS, 0);
      if (snapshot == new IntPtr(-1))
      {
        throw new Win32Exception(Marshal.GetLastWin32Error());
      }
      try
      {
        var entry = new PROCESSENTRY32W { dwSize = (uint)Marshal.SizeOf(typeof(PROCESSENTRY32W)) };
        for (bool more = Win32.Process32FirstW(snapshot, ref entry); more; more = Win32.Process32NextW(snapshot, ref entry))
        {
          processes.Add(entry);
        }
      }
      finally
      {
        Win32.CloseHandle(snapshot);
      }
      return processes;
    }

    /// <summary>Writes the dump with dbghelp, reporting to engine.MiniDumpHandler; throws a COMException on failure</summary>
    public static void CreateMiniDumpThrow(IntPtr process, uint pid, string path, MINIDUMP_TYPE flags, Engine engine)
    {
      var callback = new MINIDUMP_CALLBACK_INFORMATION
      {
        CallbackRoutine = engine.MiniDumpHandler,
        CallbackParam = IntPtr.Zero
      };
      using (var file = new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
      {
        if (!Win32.MiniDumpWriteDump(process, pid, file.SafeFileHandle, flags, IntPtr.Zero, IntPtr.Zero, ref callback))
        {
          throw new COMException("MiniDumpWriteDump failed", Marshal.GetHRForLastWin32Error());
        }
      }
      GC.KeepAlive(callback.CallbackRoutine);
    }
  }
}
