using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace TicketDbg.Tests
{
  /// <summary>The tickets that run here: from the game's files, from a crash dump, and the start's checks</summary>
  public class TicketTests
  {
    [Fact]
    public void InfoTicketZipsTheGameFolder()
    {
      using (var run = new TicketRun())
      {
        run.WriteGameFiles();

        Assert.Equal(0, run.Run("-type", "Info", "-dir", run.Game, "-noui", "-zipnoupload"));

        Assert.Matches(@"info_[0-9a-f-]{36}\.zip$", run.ZipPath);
        var entries = run.ZipEntries();
        Assert.Contains("game.log", entries);
        Assert.Contains("ticket_info.xml", entries);
        Assert.Contains("processing.metadata.xml", entries);
        Assert.Contains("retail/tt.TicketTrack.log", entries);
        Assert.DoesNotContain(entries, e => e.EndsWith(".dmp"));
        Assert.Equal("info", run.Header("uploadType"));
        Assert.Equal("Mon_12072026_101500_42@X86@player&1@HOSTA", run.Header("sessionString"));
        Assert.Equal("0", run.Header("isSessionUnique"));
        Assert.Equal("1", run.Header("enableBucketing"));
        Assert.Equal("Game OS <10>", run.Metadata().SelectSingleNode("/uploadFile/hwinfo/OSVersion").InnerText);
        Assert.Matches(@"Inspection Thread Finishing at \d{4}-\d\d-\d\d \d\d:\d\d:\d\d", run.Log);
      }
    }

    [Fact]
    public void DumpTicketCarriesTheDumpAndThisMachinesHardware()
    {
      using (var run = new TicketRun())
      {
        var dump = Path.Combine(run.Root, "game.dmp");
        File.WriteAllBytes(dump, Enumerable.Range(0, 4096).Select(i => (byte)i).ToArray());

        Assert.Equal(0, run.Run("-z", dump, "-noui", "-zipnoupload"));

        Assert.EndsWith("crash_file_archive.zip", run.ZipPath);
        Assert.Contains("game.dmp", run.ZipEntries());
        Assert.Equal("crash", run.Header("uploadType"));
        Assert.Equal("1", run.Header("isSessionUnique"));
        Assert.Null(run.Header("enableBucketing"));
        Assert.Matches(@"@[0-9a-f]{7}$", run.Header("sessionString"));
        Assert.Equal("Unknown Windows Version - Unknown Windows Release",
          run.Metadata().SelectSingleNode("/uploadFile/hwinfo/OSVersion").InnerText);
        Assert.Contains("Running Data Collector: RetailTicketDbg!CopyCrashDump()", run.Log);
        Assert.Contains("Running Data Collector: RetailTicketDbg!GatherHardwareDetails()", run.Log);
      }
    }

    [Theory]
    [InlineData("-bogus")]
    [InlineData("-type Info -dir")]
    [InlineData("-type Crash -noui")]
    public void BadStartPrintsTheUsage(string args)
    {
      using (var run = new TicketRun())
      {
        Assert.Equal(2, run.Run(args.Split(' ')));
        Assert.Contains("usage:", run.Output);
        Assert.False(Directory.Exists(Path.Combine(run.Root, "garrirex_ticket")));
      }
    }
  }
}
