using System;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security;
using System.Text;
using static Microsoft.LocalWin32.Win32;

namespace TicketDbg
{
  static class Utils
  {
    public const int MaxConcurrentZips = 2;
    public const string UploadBoundary = "RetailTicketDbgBoundary7f3a91c2";

    public const MINIDUMP_TYPE MinidumpFlags = MINIDUMP_TYPE.MiniDumpWithDataSegs
      | MINIDUMP_TYPE.MiniDumpWithHandleData
      | MINIDUMP_TYPE.MiniDumpWithUnloadedModules
      | MINIDUMP_TYPE.MiniDumpWithIndirectlyReferencedMemory
      | MINIDUMP_TYPE.MiniDumpWithProcessThreadData
      | MINIDUMP_TYPE.MiniDumpWithThreadInfo
      | MINIDUMP_TYPE.MiniDumpIgnoreInaccessibleMemory;

    public static class MiniDumpFileName
    {
      public const string Default = "crash.dmp";
    }

    /// <summary>The ticket server's upload address: the setting 'Upload Path'</summary>
    public static UploadLocation CrashUploadPath
    {
      get
      {
        return new UploadLocation
        {
          Path = RegistryEx.GetValue(@"HKEY_CURRENT_USER\SOFTWARE\Talvavex\Destiny 2\Crash Handling", "Upload Path", "http://tickets.example/upload")
        };
      }
    }

    public static string GetAppVersion()
    {
      return miniTicketDbg_TalvavexVersion.BuildVersion;
    }

    public static string GetAppVersion(string exePath)
    {
      return FileVersionInfo.GetVersionInfo(exePath).FileVersion;
    }

    /// <summary>The physical address of the first network interface that is up and not loopback</summary>
    public static string GetMacAddress()
    {
      var nic = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n =>
        n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback);
      return nic == null ? "" : nic.GetPhysicalAddress().ToString();
    }

    public static int ParseInt32(string value)
    {
      int result;
      return int.TryParse(value, out result) ? result : 0;
    }

    /// <summary>Safe as one HTTP header line: control characters become a space, the rest outside printable ASCII '?'</summary>
    public static string TicketHeaderEncode(string value)
    {
      if (value == null)
      {
        return "";
      }
      var sb = new StringBuilder(value.Length);
      foreach (var c in value)
      {
        sb.Append(Char.IsControl(c) ? ' ' : (c > '~' ? '?' : c));
      }
      return sb.ToString();
    }

    public static string XmlBodyEncode(string value)
    {
      return value == null ? "" : SecurityElement.Escape(value);
    }
  }
}
