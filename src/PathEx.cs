using System.IO;

namespace TicketDbg
{
  static class PathEx
  {
    public static string Combine(params string[] paths)
    {
      return Path.Combine(paths);
    }

    public static string ChangeExtension(string path, string extension)
    {
      return Path.ChangeExtension(path, extension);
    }
  }
}
