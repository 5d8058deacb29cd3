using System;
using System.Collections.Generic;
using System.IO;

namespace TicketDbg
{
  static class DirectoryEx
  {
    /// <summary>Recursive copy; collects the failures and goes on</summary>
    public static List<Exception> CopyDirectory(DirectoryInfo source, DirectoryInfo target)
    {
      var errors = new List<Exception>();
      target.Create();
      foreach (var file in source.GetFiles())
      {
        try
        {
          file.CopyTo(Path.Combine(target.FullName, file.Name), true);
        }
        catch (Exception ex)
        {
          errors.Add(ex);
        }
      }
      foreach (var directory in source.GetDirectories())
      {
        try
        {
          errors.AddRange(CopyDirectory(directory, new DirectoryInfo(Path.Combine(target.FullName, directory.Name))));
        }
        catch (Exception ex)
        {
          errors.Add(ex);
        }
      }
      return errors;
    }

    public static List<Exception> CopyDirectory(string source, string target)
    {
      return CopyDirectory(new DirectoryInfo(source), new DirectoryInfo(target));
    }

    /// <summary>Clears read-only first</summary>
    public static void Delete(string path, bool recursive)
    {
      if (recursive)
      {
        foreach (var entry in Directory.GetFileSystemEntries(path, "*", SearchOption.AllDirectories))
        {
          FileEx.StripRO(entry);
        }
      }
      FileEx.StripRO(path);
      Directory.Delete(path, recursive);
    }

    /// <summary>Bytes of all files below path; stops counting once the total reaches limit</summary>
    public static ulong GetDirectorySize(string path, ulong limit = ulong.MaxValue)
    {
      ulong total = 0;
      foreach (var file in new DirectoryInfo(path).EnumerateFiles("*", SearchOption.AllDirectories))
      {
        total += (ulong)file.Length;
        if (total >= limit)
        {
          break;
        }
      }
      return total;
    }
  }
}
