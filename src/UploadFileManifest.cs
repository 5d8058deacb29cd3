namespace TicketDbg
{
  class UploadFileManifest
  {
    public string FullFilePath { get; set; }
    public string FileDescription { get; set; }
  }
}
