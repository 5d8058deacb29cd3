using System.IO;
using System.Text;

namespace TicketDbg
{
  static class FileEx
  {
    /// <summary>An existing file is kept as path + ".bak"</summary>
    public static void CreateBackup(string path)
    {
      if (File.Exists(path))
      {
        File.Copy(path, path + ".bak", true);
      }
    }

    /// <summary>Clears read-only and deletes; a missing file is no error</summary>
    public static void DeleteWithPrejudice(string path)
    {
      if (File.Exists(path))
      {
        StripRO(path);
        File.Delete(path);
      }
    }

    public static ulong GetFileSize(string path)
    {
      return File.Exists(path) ? (ulong)new FileInfo(path).Length : 0;
    }

    public static StreamWriter OpenWriter(string path, FileMode mode)
    {
      return new StreamWriter(new FileStream(path, mode, FileAccess.Write, FileShare.Read), new UTF8Encoding(false));
    }

    /// <summary>Clears read-only on a file or folder</summary>
    public static void StripRO(string path)
    {
      FileSystemInfo info = Directory.Exists(path) ? (FileSystemInfo)new DirectoryInfo(path) : new FileInfo(path);
      if (info.Exists && info.Attributes.HasFlag(FileAttributes.ReadOnly))
      {
        info.Attributes &= ~FileAttributes.ReadOnly;
      }
    }
  }
}
