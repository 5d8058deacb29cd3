using System.IO;
using Xunit;

namespace TicketDbg.Tests
{
  /// <summary>The upload to the ticket server over HTTP (the stand-in) and FTP (pyftpdlib), and what is uploaded</summary>
  public class UploadTests
  {
    [Fact]
    public void HttpUploadLandsAtTheTicketServer()
    {
      using (var run = new TicketRun())
      {
        run.WriteGameFiles();
        var received = Directory.CreateDirectory(Path.Combine(run.Root, "received")).FullName;
        var port = TicketRun.FreePort();
        using (TicketRun.Server(port, "/usr/bin/python3", string.Format("\"{0}\" {1} \"{2}\"", Path.Combine(TicketRun.RepoRoot, "stubs", "ticket_server.py"), port, received)))
        using (TicketRun.Setting("Upload Path", "http://127.0.0.1:" + port + "/upload"))
        {
          Assert.Equal(0, run.Run("-type", "Info", "-dir", run.Game, "-noui"));
        }

        var name = Path.GetFileName(run.ZipPath);
        Assert.Equal(File.ReadAllBytes(run.ZipPath), File.ReadAllBytes(Path.Combine(received, name)));
        var headers = File.ReadAllText(Path.Combine(received, name + ".headers"));
        Assert.Contains("sessionString: Mon_12072026_101500_42@X86@player&1@HOSTA\n", headers);
        Assert.Contains("uploadType: info\n", headers);
        Assert.Contains("fileGuid: " + run.Header("fileGuid") + "\n", headers);
      }
    }

    [Fact]
    public void FtpUploadLandsAsTheFileGuid()
    {
      using (var run = new TicketRun())
      {
        run.WriteGameFiles();
        var received = Directory.CreateDirectory(Path.Combine(run.Root, "ftp")).FullName;
        var port = TicketRun.FreePort();
        using (TicketRun.Server(port, "/usr/bin/python3", string.Format("-m pyftpdlib -i 127.0.0.1 -p {0} -w -d \"{1}\"", port, received)))
        using (TicketRun.Setting("Upload Path", "ftp://127.0.0.1:" + port))
        {
          Assert.Equal(0, run.Run("-type", "Info", "-dir", run.Game, "-noui"));
        }

        Assert.Equal(new[] { Path.Combine(received, run.Header("fileGuid") + ".zip") }, Directory.GetFiles(received));
        Assert.Equal(File.ReadAllBytes(run.ZipPath), File.ReadAllBytes(Path.Combine(received, run.Header("fileGuid") + ".zip")));
      }
    }

    [Theory]
    [InlineData("http://127.0.0.1:{0}/upload")]
    [InlineData("gopher://127.0.0.1:{0}/upload")]
    public void UploadThatCannotLandFailsTheTicket(string uploadPath)
    {
      using (var run = new TicketRun())
      using (TicketRun.Setting("Upload Path", string.Format(uploadPath, TicketRun.FreePort())))
      {
        run.WriteGameFiles();

        Assert.Equal(1, run.Run("-type", "Info", "-dir", run.Game, "-noui"));
        Assert.Contains("Finishing with a Failure: Upload Failed", run.Log);
      }
    }

    [Fact]
    public void NoUploadMakesNoZip()
    {
      using (var run = new TicketRun())
      {
        run.WriteGameFiles();

        Assert.Equal(0, run.Run("-type", "Info", "-dir", run.Game, "-noui", "-noupload"));
        Assert.Empty(Directory.GetFiles(run.Game, "*.zip", SearchOption.AllDirectories));
        Assert.Contains("NoUpload flag is set", run.Log);
      }
    }

    [Fact]
    public void UsersDescriptionComesFromTheCommandLineOrTheGame()
    {
      using (var fromCommandLine = new TicketRun())
      using (var fromGame = new TicketRun())
      {
        fromCommandLine.WriteGameFiles();
        fromGame.WriteGameFiles();
        File.WriteAllText(Path.Combine(fromGame.Game, "crash_user_input.txt"), "it froze\nwhen I jumped");

        Assert.Equal(0, fromCommandLine.Run("-type", "Info", "-dir", fromCommandLine.Game, "-noui", "-zipnoupload", "-text", "my words"));
        Assert.Equal(0, fromGame.Run("-type", "Info", "-dir", fromGame.Game, "-noui", "-zipnoupload"));

        Assert.Equal("my words", fromCommandLine.Header("uploadDescription"));
        Assert.Equal("it froze\nwhen I jumped", fromGame.Header("uploadDescription"));
      }
    }
  }
}
