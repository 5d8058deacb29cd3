using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using TicketDbg;

namespace CustomExtensions
{
  static class TicketDbgExtensions
  {
    public static string ToTicketDateTimeString(this DateTime value)
    {
      return value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
    }

    /// <summary>One line: the exception's type name and message</summary>
    public static string Title(this Exception error)
    {
      return String.Format("{0}: {1}", error.GetType().Name, error.Message.Replace("\r", "").Replace('\n', ' '));
    }

    public static string Truncate(this string value, int maxLength)
    {
      return value.Length <= maxLength ? value : value.Substring(0, maxLength);
    }

    /// <summary>The array without its first count items</summary>
    public static string[] Shift(this string[] array, int count)
    {
      return array.Skip(count).ToArray();
    }

    /// <summary>Every file below directory, as entryName/relative/path</summary>
    public static void AddDirectory(this ZipArchive zip, string directory, string entryName)
    {
      var root = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
      foreach (var file in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
      {
        var relative = file.Substring(root.Length).Replace(Path.DirectorySeparatorChar, '/');
        AddFile(zip, file, entryName + "/" + relative);
      }
    }

    public static void AddEntry(this ZipArchive zip, string fullPath)
    {
      AddFile(zip, fullPath, Path.GetFileName(fullPath));
    }

    private static void AddFile(ZipArchive zip, string fullPath, string entryName)
    {
      using (var source = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
      using (var target = zip.CreateEntry(entryName).Open())
      {
        source.CopyTo(target);
      }
    }

    /// <summary>Length of the longest full path of any file or folder below it (its own when empty)</summary>
    public static int GetDirectoryPathLength(this DirectoryInfo directory)
    {
      return directory.EnumerateFileSystemInfos("*", SearchOption.AllDirectories)
        .Select(info => info.FullName.Length)
        .DefaultIfEmpty(directory.FullName.Length)
        .Max();
    }

    /// <summary>Hex digest of the UTF-8 text, its first length characters</summary>
    public static string ComputeHash(this HashAlgorithm hasher, string text, int length)
    {
      var digest = hasher.ComputeHash(Encoding.UTF8.GetBytes(text));
      return String.Concat(digest.Select(b => b.ToString("x2"))).Substring(0, length);
    }

    public static WebHeaderCollection ToWebHeaderCollection(this List<NameValuePair> pairs)
    {
      var headers = new WebHeaderCollection();
      foreach (var pair in pairs)
      {
        headers.Add(pair.Name, Utils.TicketHeaderEncode(pair.Value));
      }
      return headers;
    }

    /// <summary>One pair per value: a key with several values gives several pairs</summary>
    public static IEnumerable<KeyValuePair<string, string>> GetKeyValuePairs(this WebHeaderCollection headers)
    {
      foreach (var key in headers.AllKeys)
      {
        foreach (var value in headers.GetValues(key))
        {
          yield return new KeyValuePair<string, string>(key, value);
        }
      }
    }

    public static void AddUnique(this List<UploadFileManifest> manifest, UploadFileManifest entry)
    {
      if (!manifest.Any(x => x.FullFilePath.Equals(entry.FullFilePath, StringComparison.OrdinalIgnoreCase)))
      {
        manifest.Add(entry);
      }
    }
  }
}
