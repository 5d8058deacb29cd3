using System;

namespace TicketDbg
{
  class UploadLocation
  {
    public string Path { get; set; }

    public long MaxFileSize { get; set; } = 4L * 1024 * 1024 * 1024;

    /// <summary>The host of Path, "" when Path is no absolute URI</summary>
    public string ServerName
    {
      get
      {
        Uri uri;
        return Uri.TryCreate(Path, UriKind.Absolute, out uri) ? uri.Host : "";
      }
    }
  }
}
