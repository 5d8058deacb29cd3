using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace TicketDbg.Tests
{
  /// <summary>The rules the tickets rest on: staging purge, ticket types, the game's metadata, deep folders</summary>
  public class RuleTests
  {
    static string Staging(TicketRun run, string name, TimeSpan age, TimeSpan? inProgressAge = null)
    {
      var dir = Directory.CreateDirectory(Path.Combine(run.Root, "garrirex_ticket", name)).FullName;
      if (inProgressAge != null)
      {
        var wip = Path.Combine(dir, "tt.InProgress.txt");
        File.WriteAllText(wip, "Running...");
        File.SetLastWriteTime(wip, DateTime.Now - inProgressAge.Value); // Mono's creation time on Linux
      }
      Directory.SetLastWriteTime(dir, DateTime.Now - age);
      return dir;
    }

    [Theory]
    [InlineData("0:2:0:0")]
    [InlineData("2:0:0")]
    [InlineData("120:0")]
    [InlineData("7200")]
    public void PurgeDeletesStagingFoldersOlderThanTheHistoryDuration(string historyDuration)
    {
      using (var run = new TicketRun())
      {
        run.WriteGameFiles();
        var young = Staging(run, "young", TimeSpan.FromHours(1));
        var old = Staging(run, "old", TimeSpan.FromHours(3));
        var running = Staging(run, "running", TimeSpan.FromHours(3), TimeSpan.FromHours(3));
        var abandoned = Staging(run, "abandoned", TimeSpan.FromDays(3), TimeSpan.FromDays(2));

        using (TicketRun.Setting("History Duration", historyDuration))
        {
          Assert.Equal(0, run.Run("-type", "Info", "-dir", run.Game, "-noui", "-noupload"));
        }

        Assert.True(Directory.Exists(young));
        Assert.False(Directory.Exists(old));
        Assert.True(Directory.Exists(running));
        Assert.False(Directory.Exists(abandoned));
        Assert.True(Directory.Exists(run.Game));
      }
    }

    [Theory]
    [InlineData("BugLite", "bug_", "0", null)]
    [InlineData("OutOfSync", "oos_", "0", "1")]
    public void TicketTypeNamesTheZipAndHeaders(string type, string prefix, string sessionUnique, string bucketing)
    {
      using (var run = new TicketRun())
      {
        run.WriteGameFiles(type);

        Assert.Equal(0, run.Run("-type", type, "-dir", run.Game, "-noui", "-zipnoupload"));

        Assert.Equal(prefix + run.Header("fileGuid") + ".zip", Path.GetFileName(run.ZipPath));
        Assert.Equal(type.ToLower(), run.Header("uploadType"));
        Assert.Equal(sessionUnique, run.Header("isSessionUnique"));
        Assert.Equal(bucketing, run.Header("enableBucketing"));
      }
    }

    [Fact]
    public void GameMetadataGivesTheSessionAndRelatedFiles()
    {
      using (var run = new TicketRun())
      {
        run.WriteGameFiles("Info", "      <RelatedFile>guid-1|2026-12-07 10:15:00|first</RelatedFile>\n" +
          "      <RelatedFile>guid-2|2026-12-07 10:16:00|second</RelatedFile>\n");

        Assert.Equal(0, run.Run("-type", "Info", "-dir", run.Game, "-noui", "-zipnoupload"));

        Assert.Equal("Mon_12072026_101500_42", run.Header("uniqueid"));
        Assert.Equal("X86@player&1@HOSTA", run.Header("systemid"));
        Assert.Equal("X86", run.Header("platform"));
        Assert.Equal(new[] { "guid-1|2026-12-07 10:15:00|first", "guid-2|2026-12-07 10:16:00|second" }, run.Headers("RelatedFile"));
      }
    }

    [Fact]
    public void MalformedGameMetadataIsTracedAndTheTicketStillMade()
    {
      using (var run = new TicketRun())
      {
        run.WriteGameFiles();
        File.WriteAllText(Path.Combine(run.Game, "processing.metadata.xml"), "<uploadFile><http>");

        Assert.Equal(0, run.Run("-type", "Info", "-dir", run.Game, "-noui", "-zipnoupload"));

        Assert.Contains("Error parsing processing.metadata.xml", run.Log);
        Assert.Contains("game.log", run.ZipEntries());
      }
    }

    [Fact]
    public void DeepFolderGoesUpAsAZipOfItsOwn()
    {
      using (var run = new TicketRun())
      {
        run.WriteGameFiles();
        var deep = Directory.CreateDirectory(Path.Combine(run.Game, "deep", "a_rather_long_folder_name", "and_another_one")).FullName;
        File.WriteAllText(Path.Combine(deep, "x.txt"), "deep");
        Directory.CreateDirectory(Path.Combine(run.Game, "shallow"));
        File.WriteAllText(Path.Combine(run.Game, "shallow", "y.txt"), "shallow");

        Assert.Equal(0, run.Run("-type", "Info", "-dir", run.Game, "-noui", "-zipnoupload"));

        var entries = run.ZipEntries();
        Assert.Contains("deep.zip", entries);
        Assert.Contains("shallow/y.txt", entries);
        Assert.DoesNotContain(entries, e => e.StartsWith("deep/"));
        using (var zip = ZipFile.OpenRead(run.ZipPath))
        using (var inner = new ZipArchive(zip.GetEntry("deep.zip").Open()))
        {
          Assert.Equal(new[] { "deep/a_rather_long_folder_name/and_another_one/x.txt" }, inner.Entries.Select(e => e.FullName));
        }
      }
    }
  }
}
