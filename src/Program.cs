using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using TicketDbg;

namespace miniTicketDbg
{
  static class Program
  {
    const string Usage = @"usage: miniTicketDbg.exe (-p PID [-e HANDLE] | -z DUMPFILE) [options]
       miniTicketDbg.exe -type Info|BugLite|OutOfSync [-dir FOLDER] [options]
  -p PID          the live process to ticket (Windows)
  -e HANDLE       event to signal before the process is terminated
  -z DUMPFILE     ticket from a crash dump
  -dir FOLDER     the ticket folder (default: a new temp folder)
  -type NAME      Crash, NetCrash, BugNow, BugLite, Info or OutOfSync (default Crash)
  -text TEXT      the user's description
  -resume         resume the process instead of terminating it
  -noupload       no zip, no upload
  -zipnoupload    zip but do not upload
  -noui           no window; the trace also goes to the console";

    [STAThread]
    static int Main(string[] args)
    {
      var engine = new Engine();
      uint processId = 0;
      for (int i = 0; i < args.Length; i++)
      {
        var option = args[i].ToLowerInvariant();
        switch (option)
        {
          case "-resume": engine.TerminationOption = TerminationFlag.ResumeProcess; continue;
          case "-noupload": engine.NoUpload = true; continue;
          case "-zipnoupload": engine.ZipButNoUpload = true; continue;
          case "-noui": engine.ProcessTicketFlags |= ProcessSpecificTicketFlags.NoUI; continue;
        }
        if (++i == args.Length)
        {
          return PrintUsage();
        }
        var value = args[i];
        int eventId;
        UploadTypes type;
        if (option == "-p" && uint.TryParse(value, out processId))
        {
          engine.ProcessObject = Process.GetProcessById((int)processId);
        }
        else if (option == "-e" && int.TryParse(value, out eventId))
        {
          engine.EventId = eventId;
        }
        else if (option == "-z")
        {
          engine.InDmpMode = true;
          engine.CrashDumpFullPath = System.IO.Path.GetFullPath(value);
        }
        else if (option == "-dir")
        {
          engine.TicketLogDirectory = value;
        }
        else if (option == "-type" && Enum.TryParse(value, true, out type))
        {
          engine.UploadType = type;
        }
        else if (option == "-text")
        {
          engine.UserText = value;
          engine.UserTextEntered = true;
          engine.IsUserTextFromCommandLine = true;
        }
        else
        {
          return PrintUsage();
        }
      }
      if (processId == 0 && !engine.InDmpMode && !engine.IsInfoTicket && !engine.IsBugNowLite && !engine.IsOutOfSync)
      {
        return PrintUsage();
      }

      engine.InitializePostTargetProcessId(processId);
      engine.CreateLogDirectory();
      Trace.AutoFlush = true;
      Trace.Listeners.Add(new TextWriterTraceListener(PathEx.Combine(engine.TicketLogDirectory, "tt.TicketTrack.log")));
      bool noUI = engine.ProcessTicketFlags.HasFlag(ProcessSpecificTicketFlags.NoUI);
      if (noUI)
      {
        Trace.Listeners.Add(new ConsoleTraceListener());
      }
      engine.Start();
      if (!noUI)
      {
        engine.StartUI.WaitOne();
        RunWindow(engine);
      }
      engine.WaitForDebuggerExit();
      engine.Cleanup();
      return engine.Status == Engine.StatusCategories.Done ? 0 : 1;
    }

    static int PrintUsage()
    {
      Console.Error.WriteLine(Usage);
      return 2;
    }

    // A method of its own, so that Mono never loads WPF when -noui is given
    [MethodImpl(MethodImplOptions.NoInlining)]
    static void RunWindow(Engine engine)
    {
      new System.Windows.Application().Run(new BasicWindow(engine));
    }
  }
}
