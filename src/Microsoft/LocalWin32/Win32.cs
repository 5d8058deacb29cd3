using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Microsoft.LocalWin32
{
  /// <summary>kernel32 and dbghelp, with the Windows SDK's values and layouts</summary>
  static class Win32
  {
    public enum IMAGE_FILE_MACHINE : uint
    {
      IMAGE_FILE_MACHINE_I386 = 0x014c,
      IMAGE_FILE_MACHINE_AMD64 = 0x8664,
      OS_DURGANO = 0x10000, // flag above the machine values: the console OS
    }

    public static string GetFriendlyName(this IMAGE_FILE_MACHINE machine)
    {
      switch (machine)
      {
        case IMAGE_FILE_MACHINE.IMAGE_FILE_MACHINE_I386: return "X86";
        case IMAGE_FILE_MACHINE.IMAGE_FILE_MACHINE_AMD64: return "X64";
        case IMAGE_FILE_MACHINE.OS_DURGANO: return "Durgano";
        default: return machine.ToString("G");
      }
    }

    [Flags]
    public enum PROCESS_ACCESS : uint
    {
      PROCESS_ALL_ACCESS = 0x001FFFFF,
    }

    public const uint TH32CS_SNAPPROCESS = 0x00000002;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct PROCESSENTRY32W
    {
      public uint dwSize;
      public uint cntUsage;
      public uint th32ProcessID;
      public UIntPtr th32DefaultHeapID;
      public uint th32ModuleID;
      public uint cntThreads;
      public uint th32ParentProcessID;
      public int pcPriClassBase;
      public uint dwFlags;
      [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
      public string szExeFile;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct PROCESS_MEMORY_COUNTERS_EX
    {
      public uint cb;
      public uint PageFaultCount;
      public UIntPtr PeakWorkingSetSize;
      public UIntPtr WorkingSetSize;
      public UIntPtr QuotaPeakPagedPoolUsage;
      public UIntPtr QuotaPagedPoolUsage;
      public UIntPtr QuotaPeakNonPagedPoolUsage;
      public UIntPtr QuotaNonPagedPoolUsage;
      public UIntPtr PagefileUsage;
      public UIntPtr PeakPagefileUsage;
      public UIntPtr PrivateUsage;
    }

    [Flags]
    public enum MINIDUMP_TYPE : uint
    {
      MiniDumpWithDataSegs = 0x00000001,
      MiniDumpWithHandleData = 0x00000004,
      MiniDumpWithUnloadedModules = 0x00000020,
      MiniDumpWithIndirectlyReferencedMemory = 0x00000040,
      MiniDumpWithProcessThreadData = 0x00000100,
      MiniDumpWithThreadInfo = 0x00001000,
      MiniDumpIgnoreInaccessibleMemory = 0x00020000,
    }

    public enum MINIDUMP_CALLBACK_TYPE : uint
    {
      WriteKernelMinidumpCallback = 7,
      IncludeVmRegionCallback = 10,
      ReadMemoryFailureCallback = 14,
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct MINIDUMP_READ_MEMORY_FAILURE_CALLBACK
    {
      public ulong Offset;
      public uint Bytes;
      public int FailureStatus;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct MINIDUMP_CALLBACK_INPUT
    {
      public uint ProcessId;
      public IntPtr ProcessHandle;
      public MINIDUMP_CALLBACK_TYPE CallbackType;
      public MINIDUMP_READ_MEMORY_FAILURE_CALLBACK ReadMemoryFailure; // the one member of the union that is read
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct MINIDUMP_MEMORY_INFO
    {
      public ulong BaseAddress;
      public ulong AllocationBase;
      public uint AllocationProtect;
      public uint __alignment1;
      public ulong RegionSize;
      public uint State;
      public uint Protect;
      public uint Type;
      public uint __alignment2;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct MINIDUMP_CALLBACK_OUTPUT
    {
      public MINIDUMP_MEMORY_INFO VmRegion;
      public int Continue;
    }

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate int MINIDUMP_CALLBACK_ROUTINE(
      IntPtr CallbackParam,
      [In] ref MINIDUMP_CALLBACK_INPUT CallbackInput,
      [In, Out] ref MINIDUMP_CALLBACK_OUTPUT CallbackOutput);

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct MINIDUMP_CALLBACK_INFORMATION
    {
      public MINIDUMP_CALLBACK_ROUTINE CallbackRoutine;
      public IntPtr CallbackParam;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern IntPtr OpenProcess(PROCESS_ACCESS dwDesiredAccess, int bInheritHandle, int dwProcessId);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool CloseHandle(IntPtr hObject);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool TerminateProcess(IntPtr hProcess, uint uExitCode);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool SetEvent(IntPtr hEvent);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool K32GetProcessMemoryInfo(IntPtr Process, out PROCESS_MEMORY_COUNTERS_EX ppsmemCounters, uint cb);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool ReadProcessMemory(IntPtr hProcess, UIntPtr lpBaseAddress, IntPtr lpBuffer, UIntPtr nSize, out UIntPtr lpNumberOfBytesRead);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool IsWow64Process(IntPtr hProcess, out bool Wow64Process);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern IntPtr CreateToolhelp32Snapshot(uint dwFlags, uint th32ProcessID);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool Process32FirstW(IntPtr hSnapshot, ref PROCESSENTRY32W lppe);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool Process32NextW(IntPtr hSnapshot, ref PROCESSENTRY32W lppe);

    [DllImport("dbghelp.dll", SetLastError = true)]
    public static extern bool MiniDumpWriteDump(IntPtr hProcess, uint ProcessId, SafeFileHandle hFile, MINIDUMP_TYPE DumpType,
      IntPtr ExceptionParam, IntPtr UserStreamParam, ref MINIDUMP_CALLBACK_INFORMATION CallbackParam);

    /// <summary>Reads sizeof(T) bytes of the process and marshals them</summary>
    public static T ReadProcessMemory<T>(IntPtr hProcess, UIntPtr lpBaseAddress)
    {
      int size = Marshal.SizeOf(typeof(T));
      IntPtr buffer = Marshal.AllocHGlobal(size);
      try
      {
        UIntPtr read;
        if (!ReadProcessMemory(hProcess, lpBaseAddress, buffer, (UIntPtr)size, out read))
        {
          throw new Win32Exception(Marshal.GetLastWin32Error());
        }
        return Marshal.PtrToStructure<T>(buffer);
      }
      finally
      {
        Marshal.FreeHGlobal(buffer);
      }
    }

    // Called on every ticket, also off Windows: the .NET equivalents
    public static uint GetTickCount()
    {
      return (uint)Environment.TickCount;
    }

    public static uint GetCurrentProcessId()
    {
      using (var process = Process.GetCurrentProcess())
        return (uint)process.Id;
    }
  }
}
