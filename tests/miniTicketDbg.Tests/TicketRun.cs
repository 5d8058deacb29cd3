using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml;
using Microsoft.Win32;
using Xunit;

// The tests start the tool and servers and change its settings: one at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TicketDbg.Tests
{
  /// <summary>A test's own folder (the tool's TMPDIR) with a ticket folder filled as the game fills it; runs the tool as users run it</summary>
  sealed class TicketRun : IDisposable
  {
    public static readonly string RepoRoot = FindRepoRoot();
    public readonly string Root = Path.Combine(Path.GetTempPath(), "ticketdbg-test-" + Guid.NewGuid().ToString("N"));
    public string Game { get { return Path.Combine(Root, "Game"); } }
    public string Output = "";
    public string TicketDirectory;

    public TicketRun()
    {
      Directory.CreateDirectory(Game);
      TicketDirectory = Game;
    }

    static string FindRepoRoot()
    {
      var dir = AppDomain.CurrentDomain.BaseDirectory;
      while (!Directory.Exists(Path.Combine(dir, "stubs")))
        dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
      return dir;
    }

    public void WriteGameFiles(string uploadType = "Info", string extraHeaders = "")
    {
      File.WriteAllText(Path.Combine(Game, "processing.metadata.xml"),
        "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<uploadFile>\n  <http>\n    <headers>\n" +
        "      <uploadType>" + uploadType + "</uploadType>\n" +
        "      <sessionString>Mon_12072026_101500_42@X86@player&amp;1@HOSTA</sessionString>\n" +
        "      <uploadTitle>destiny2</uploadTitle>\n" + extraHeaders +
        "    </headers>\n  </http>\n  <hwinfo>\n    <OSVersion>Game OS &lt;10&gt;</OSVersion>\n  </hwinfo>\n</uploadFile>\n");
      File.WriteAllText(Path.Combine(Game, "ticket_info.xml"), "<TicketInfo/>");
      File.WriteAllText(Path.Combine(Game, "game.log"), "the game's own log\n");
    }

    public static Process Start(string fileName, string arguments, Dictionary<string, string> environment = null)
    {
      var info = new ProcessStartInfo(fileName, arguments)
      {
        UseShellExecute = false,
        RedirectStandardOutput = true,
        RedirectStandardError = true,
      };
      foreach (var pair in environment ?? new Dictionary<string, string>())
        info.EnvironmentVariables[pair.Key] = pair.Value;
      return Process.Start(info);
    }

    /// <summary>mono miniTicketDbg.exe ARGS, with TMPDIR the test's folder and TZDIR stubs/zoneinfo</summary>
    public int Run(params string[] args)
    {
      var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "miniTicketDbg.exe");
      var quoted = string.Join(" ", args.Select(a => "\"" + a + "\""));
      using (var process = Start("mono", "\"" + exe + "\" " + quoted, new Dictionary<string, string>
      {
        { "TMPDIR", Root },
        { "TZDIR", Path.Combine(RepoRoot, "stubs", "zoneinfo") },
      }))
      {
        var stdout = process.StandardOutput.ReadToEndAsync();
        var stderr = process.StandardError.ReadToEndAsync();
        Assert.True(process.WaitForExit(120000), "the tool did not finish");
        Output = stdout.Result + stderr.Result;
        var staging = Path.Combine(Root, "garrirex_ticket");
        if (!args.Contains("-dir") && Directory.Exists(staging))
          TicketDirectory = Directory.GetDirectories(staging).Single();
        return process.ExitCode;
      }
    }

    public string Log { get { return File.ReadAllText(Path.Combine(TicketDirectory, "tt.TicketTrack.log")); } }

    public string ZipPath { get { return Directory.GetFiles(Path.Combine(TicketDirectory, "upload0"), "*.zip").Single(); } }

    public List<string> ZipEntries()
    {
      using (var zip = ZipFile.OpenRead(ZipPath))
        return zip.Entries.Select(e => e.FullName).ToList();
    }

    public XmlDocument Metadata()
    {
      var doc = new XmlDocument();
      doc.Load(Path.Combine(TicketDirectory, "upload0", "processing.metadata.xml"));
      return doc;
    }

    public List<string> Headers(string name)
    {
      return Metadata().SelectNodes("/uploadFile/http/headers/" + name).Cast<XmlNode>().Select(n => n.InnerText).ToList();
    }

    public string Header(string name)
    {
      return Headers(name).SingleOrDefault();
    }

    public void Dispose()
    {
      try { Directory.Delete(Root, true); } catch (IOException) { }
    }

    const string SettingsKey = @"SOFTWARE\Talvavex\Destiny 2\Crash Handling";

    /// <summary>Sets one of the tool's settings; disposing puts it back</summary>
    public static IDisposable Setting(string name, string value)
    {
      var old = Registry.GetValue(@"HKEY_CURRENT_USER\" + SettingsKey, name, null);
      WriteSetting(name, value);
      return new Restore(() => WriteSetting(name, old));
    }

    static void WriteSetting(string name, object value)
    {
      using (var key = Registry.CurrentUser.CreateSubKey(SettingsKey))
      {
        if (value == null)
          key.DeleteValue(name, false);
        else
          key.SetValue(name, value);
        key.Flush();
      }
    }

    public static int FreePort()
    {
      var listener = new TcpListener(IPAddress.Loopback, 0);
      listener.Start();
      var port = ((IPEndPoint)listener.LocalEndpoint).Port;
      listener.Stop();
      return port;
    }

    /// <summary>Starts a server and waits until it listens on 127.0.0.1:port; disposing stops it</summary>
    public static IDisposable Server(int port, string fileName, string arguments)
    {
      var server = Start(fileName, arguments);
      for (var tries = 0; ; tries++)
      {
        try
        {
          using (new TcpClient("127.0.0.1", port))
            break;
        }
        catch (SocketException) when (tries < 100 && !server.HasExited)
        {
          Thread.Sleep(100);
        }
      }
      return new Restore(() => { server.Kill(); server.Dispose(); });
    }

    sealed class Restore : IDisposable
    {
      readonly Action _action;
      public Restore(Action action) { _action = action; }
      public void Dispose() { _action(); }
    }
  }
}
