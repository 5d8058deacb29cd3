/*
 * Builds one crash, bug or info ticket from start to finish: it identifies the target, collects
 * data about it, writes a minidump when attached live, and packages the staging directory for
 * upload. Callers set the mode flags and UploadType first, then call InitializePostTargetProcessId
 * to choose the staging directory and read process details, CreateLogDirectory to create it with
 * its in-progress lock file, and Start, which stamps UniqueId, opens the target and launches the
 * Debugger thread. Collector methods are found by reflection when an assembly is registered, and
 * the Debugger thread runs them tier by tier on worker threads. StartUI is signalled after the
 * PreAttach tier. The engine then writes the minidump, gathers the staging files into upload
 * groups with HTTP headers, and hands them to the Uploader. All threads share one instance:
 * property accessors and progress updates lock _access, and setters raise change notifications
 * after leaving the lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Xml;
using CustomExtensions;
using Microsoft.LocalWin32;
using static Microsoft.LocalWin32.Win32;

namespace TicketDbg
{
  #region Engine

  /// <summary>
  /// Every setter stores its value under _access and then notifies outside the lock. Setters whose
  /// field feeds a computed property (SystemId, SessionString, ProcessArchitectureName,
  /// ProgressPercent) also raise that property's notification, since the computed property has no
  /// setter of its own.
  /// </summary>
  class Engine : PropertyNotifyClass
  {
    #region Enums

    /// <summary>
    /// Weights for each stage of the progress bar. IncrementProgress multiplies a stage's increment
    /// by its weight, and UpdateProgressMax sets the maximum to the sum of the weights
    /// (25+4+12+3+16+29+12 = 101) times 100, which is 10100. A stage that reports 100 therefore
    /// fills exactly its own share: Symbols with 100 adds 400.
    /// </summary>
    public enum ProgressScale
    {
      Zip = 25,
      Symbols = 4,
      VersionStamps = 12,
      SessionIDLookup = 3,
      Upload = 16,
      Collectors = 29,
      MiniDumpSave = 12
    }

    /// <summary>
    /// Starting is the default (0), Debugger sets Running once the dump step has passed, and Done
    /// or Error is set by the UpdateProgress helpers. Once either end state is set, later calls to
    /// those helpers return without changing anything.
    /// </summary>
    public enum StatusCategories
    {
      Starting = 0,
      Running,
      Done,
      Error
    }

    #endregion
    /// <summary>
    /// The single lock guarding every backing field and the progress arithmetic. The inspection
    /// thread, the collector threads and any UI reader all share it.
    /// </summary>
    private readonly object _access = new object();
    /// <summary>
    /// Debugger signals the event only when EventId is greater than 1, just before it terminates
    /// the target, using EventId itself as the raw handle value.
    /// </summary>
    public int EventId = 1;

    #region Fields and Properties
    private UInt32 _processId;
    /// <summary>
    /// Unlike most properties here, this accessor reads and writes the field without taking
    /// _access.
    /// </summary>
    public UInt32 ProcessId
    {
      get => _processId;
      set { _processId = value; base.OnPropertyChanged("ProcessId"); }
    }

    /// <summary>
    /// Opened with full access in Start for live targets, and closed and reset to zero by
    /// OnTargetShutdown. Code that runs after shutdown sees IntPtr.Zero.
    /// </summary>
    private IntPtr _procHandle = IntPtr.Zero;
    public IntPtr ProcessHandle
    {
      get
      {
        lock (_access)
          return _procHandle;
      }
      set
      {
        lock (_access)
          _procHandle = value;
        base.OnPropertyChanged("ProcessHandle");
      }
    }

    /// <summary>
    /// When true, Debugger throws just before the upload step, so the run takes the upload-failure
    /// path and finishes with status Error.
    /// </summary>
    public bool DoInternalCrashNow = false;

    /// <summary>
    /// Filled only when attaching to a live process in InitializePostTargetProcessId; in every
    /// other mode it stays null.
    /// </summary>
    public List<PROCESSENTRY32W> ProcessSnapshot;

    /// <summary>
    /// Must be set by the caller before InitializePostTargetProcessId and Start in live mode,
    /// because both read MainWindowTitle, StartTime and memory counters from it.
    /// GetModuleInformation also enumerates its modules. OnTargetShutdown clears it.
    /// </summary>
    private Process _processObject;
    public Process ProcessObject
    {
      get
      {
        lock (_access)
          return _processObject;
      }
      set
      {
        lock (_access)
          _processObject = value;
        base.OnPropertyChanged("ProcessObject");
      }
    }

    /// <summary>
    /// Filled by K32GetProcessMemoryInfo in Start; its cb member has to hold the structure size
    /// before that call.
    /// </summary>
    private PROCESS_MEMORY_COUNTERS_EX _processMemoryStats;

    private DateTime _crashDateTime = DateTime.UtcNow;
    /// <summary>
    /// The getter converts to the Pacific time zone. A value of Kind Local is converted from the
    /// machine's zone; any other Kind, including Unspecified, is treated as UTC. With an eight-hour
    /// offset, 20:00 UTC reads back as 12:00.
    /// </summary>
    public DateTime CrashDateTime
    {
      get
      {
        lock (_access)
          if (_crashDateTime.Kind == DateTimeKind.Local)

            return TimeZoneInfo.ConvertTime(_crashDateTime, TimeZoneInfo.Local, _pstZone);
          else

            return TimeZoneInfo.ConvertTimeFromUtc(_crashDateTime, _pstZone);
      }
      set
      {
        lock (_access)
          _crashDateTime = value;
        base.OnPropertyChanged("CrashDateTime");
      }
    }

    private DateTime _processStartDateTime = DateTime.UtcNow;
    /// <summary>
    /// Same conversion as CrashDateTime. Process.StartTime is a local time, so values stored from
    /// it take the Local branch.
    /// </summary>
    public DateTime ProcessStartDateTime
    {
      get
      {
        lock (_access)
          if (_processStartDateTime.Kind == DateTimeKind.Local)

            return TimeZoneInfo.ConvertTime(_processStartDateTime, TimeZoneInfo.Local, _pstZone);
          else

            return TimeZoneInfo.ConvertTimeFromUtc(_processStartDateTime, _pstZone);
      }
      set
      {
        lock (_access)
          _processStartDateTime = value;
        base.OnPropertyChanged("ProcessStartDateTime");
      }
    }

    /// <summary>
    /// Resolved when the Engine is constructed. FindSystemTimeZoneById throws if that zone id is
    /// not registered on the machine, and that failure would abort construction.
    /// </summary>
    private TimeZoneInfo _pstZone = TimeZoneInfo.FindSystemTimeZoneById("Pacific Standard Time");

    private bool _inDmpMode;
    /// <summary>
    /// When true, the ticket is built from the existing dump at CrashDumpFullPath. The WMI lookup,
    /// opening the process, module hashing and writing a new minidump are all skipped.
    /// </summary>
    public bool InDmpMode
    {
      get
      {
        lock (_access)
          return _inDmpMode;
      }
      set
      {
        lock (_access)
          _inDmpMode = value;
        base.OnPropertyChanged("InDmpMode");
      }
    }

    private bool _isTakeHome = true;
    /// <summary>
    /// Starts true. Debugger clears it for info, bug-lite and out-of-sync tickets. It decides the
    /// takeHome header and the "Take Home" property, and it skips collectors marked incompatible
    /// with TakeHome.
    /// </summary>
    public bool IsTakeHome
    {
      get
      {
        lock (_access)
          return _isTakeHome;
      }
      set
      {
        lock (_access)
          _isTakeHome = value;
        base.OnPropertyChanged("IsTakeHome");
      }
    }

    private bool _requiresReprocessing = false;
    /// <summary>
    /// Set to true by Debugger for every ticket type except info, bug-lite and out-of-sync, and
    /// sent as the requiresReprocessing header.
    /// </summary>
    public bool RequiresReprocessing
    {
      get
      {
        lock (_access)
          return _requiresReprocessing;
      }
      set
      {
        lock (_access)
          _requiresReprocessing = value;
        base.OnPropertyChanged("RequiresReprocessing");
      }
    }

    private string _crashDumpFullPath;
    /// <summary>
    /// In dump mode it is the input, and its file name becomes ProcessFileName. In live mode
    /// Debugger sets it to the staging-directory minidump path just before writing the dump.
    /// </summary>
    public string CrashDumpFullPath
    {
      get
      {
        lock (_access)
          return _crashDumpFullPath;
      }
      set
      {
        lock (_access)
          _crashDumpFullPath = value;
        base.OnPropertyChanged("CrashDumpFullPath");
      }
    }

    private string _processFileName = "";
    public string ProcessFileName
    {
      get
      {
        lock (_access)
          return _processFileName;
      }
      set
      {
        lock (_access)
          _processFileName = value;
        base.OnPropertyChanged("ProcessFileName");
      }
    }

    private string _commandLine = "";
    public string CommandLine
    {
      get
      {
        lock (_access)
          return _commandLine;
      }
      set
      {
        lock (_access)
          _commandLine = value;
        base.OnPropertyChanged("CommandLine");
      }
    }

    private string _exeFullPath = "c:\\";
    /// <summary>
    /// Stays at the drive-root default until WMI or the metadata file supplies a path. In live mode
    /// Utils.GetAppVersion reads it to produce BuildString.
    /// </summary>
    public string ExeFullPath
    {
      get
      {
        lock (_access)
          return _exeFullPath;
      }
      set
      {
        lock (_access)
          _exeFullPath = value;
        base.OnPropertyChanged("ExeFullPath");
      }
    }

    private string _rawExeFullPath = String.Empty;
    /// <summary>
    /// The executable path exactly as WMI reports it, possibly with the \\?\ prefix. It is traced
    /// in Start; ExeFullPath holds the derived form. It is neither locked nor notified.
    /// </summary>
    public string RawExeFullPath
    {
      get => _rawExeFullPath;
      set => _rawExeFullPath = value;
    }

    private string _windowTitle = "";
    public string WindowTitle
    {
      get
      {
        lock (_access)
          return _windowTitle;
      }
      set
      {
        lock (_access)
          _windowTitle = value;
        base.OnPropertyChanged("WindowTitle");
      }
    }

    private IMAGE_FILE_MACHINE _processArchitecture;
    /// <summary>
    /// The setter also notifies the three properties computed from this value: the friendly name,
    /// SystemId and SessionString.
    /// </summary>
    public IMAGE_FILE_MACHINE ProcessArchitecture
    {
      get
      {
        lock (_access)
          return _processArchitecture;
      }
      set
      {
        lock (_access)
          _processArchitecture = value;
        base.OnPropertyChanged("ProcessArchitecture");
        base.OnPropertyChanged("ProcessArchitectureName");
        base.OnPropertyChanged("SystemId");
        base.OnPropertyChanged("SessionString");
      }
    }

    /// <summary>
    /// If the OS_DURGANO bit is set, the name of that flag alone is returned, whatever other bits
    /// the value carries. Otherwise the friendly name of the whole value is used.
    /// </summary>
    public string ProcessArchitectureName
    {
      get
      {
        lock (_access)
          if (_processArchitecture.HasFlag(IMAGE_FILE_MACHINE.OS_DURGANO))

            return IMAGE_FILE_MACHINE.OS_DURGANO.GetFriendlyName();
          else

            return _processArchitecture.GetFriendlyName();
      }
    }

    private string _userName = "unknown";
    /// <summary>
    /// Values longer than 64 characters are cut to their first 64 characters before storing, so a
    /// 70-character name keeps 64. SystemId and SessionString are notified because both embed it.
    /// </summary>
    public string UserName
    {
      get
      {
        lock (_access)
          return _userName;
      }
      set
      {
        string uname = value;
        if (uname.Length > 64)

          uname = uname.Substring(0, 64);
        lock (_access)
          _userName = uname;
        base.OnPropertyChanged("UserName");
        base.OnPropertyChanged("SystemId");
        base.OnPropertyChanged("SessionString");
      }
    }

    private string _hostName = "unknown";
    /// <summary>
    /// Same 64-character cut as UserName. Start overwrites it with either the machine name or a
    /// hashed value, depending on the registry setting.
    /// </summary>
    public string HostName
    {
      get
      {
        lock (_access)
          return _hostName;
      }
      set
      {
        string hname = value;
        if (hname.Length > 64)

          hname = hname.Substring(0, 64);
        lock (_access)
          _hostName = hname;
        base.OnPropertyChanged("HostName");
        base.OnPropertyChanged("SystemId");
        base.OnPropertyChanged("SessionString");
      }
    }

    #region Local Hardware Info
    private HardwareDetails _systemInfo;
    public HardwareDetails SystemInfo
    {
      get
      {
        lock (_access)
          return _systemInfo;
      }
      set
      {
        lock (_access)
          _systemInfo = value;
        base.OnPropertyChanged("SystemInfo");
      }
    }
    #endregion
    #region Identifying information
    /// <summary>
    /// Fixes the culture used to format UniqueId, so the "ddd" day abbreviation is always English
    /// (for example "Mon") whatever the machine's culture is.
    /// </summary>
    private CultureInfo _english = new CultureInfo("en-US");

    /// <summary>
    /// Empty until Start builds it from the crash time or ImportProcessingMeta reads it from the
    /// metadata file.
    /// </summary>
    private string _uniqueId = "";

    /// <summary>
    /// A random number by default. InitializePostTargetProcessId replaces it with process ids only
    /// when it is choosing a new staging directory. It is the suffix of both UniqueId and the
    /// staging directory name.
    /// </summary>
    private string _uniquePiece = RandomEx.Next().ToString();

    /// <summary>
    /// Has the form "arch@user@host". The getter reads three locked properties one after another;
    /// SessionString appends this text after UniqueId.
    /// </summary>
    public string SystemId
    {
      get
      {
        return String.Format("{0}@{1}@{2}", ProcessArchitectureName, UserName, HostName);
      }
      set
      {
        // RemoveEmptyEntries means "x64@@pc1" yields two parts and is ignored. Any value that does
        // not give exactly three non-empty parts leaves architecture, user and host unchanged.
        // "amd64@user1@pc1" sets AMD64, user1 and pc1.
        string[] systemid = value.Split(new[] { '@' }, StringSplitOptions.RemoveEmptyEntries);
        if (systemid.Length == 3)
        {
          // Possibility of "win64", "x64", "win32", "x32", "x86", "amd64", "i386" or any Friendly Name of the arch
          if (systemid[0].Equals("x64", StringComparison.OrdinalIgnoreCase) || systemid[0].Equals("win64", StringComparison.OrdinalIgnoreCase) || systemid[0].Equals("amd64", StringComparison.OrdinalIgnoreCase))
          {
            ProcessArchitecture = IMAGE_FILE_MACHINE.IMAGE_FILE_MACHINE_AMD64;
          }
          else if (systemid[0].Equals("x86", StringComparison.OrdinalIgnoreCase) || systemid[0].Equals("win32", StringComparison.OrdinalIgnoreCase) || systemid[0].Equals("i386", StringComparison.OrdinalIgnoreCase))
          {
            ProcessArchitecture = IMAGE_FILE_MACHINE.IMAGE_FILE_MACHINE_I386;
          }
          else
          {
            try
            {
              // Enum.Parse accepts member names case-insensitively, as well as numeric strings.
              ProcessArchitecture = (IMAGE_FILE_MACHINE)Enum.Parse(typeof(IMAGE_FILE_MACHINE), systemid[0], true);
            }
            catch { } // It is A-OK if the value is bad, preserve previous value
          }

          // Both values go through their setters, so each is capped at 64 characters and triggers
          // the SystemId and SessionString notifications.
          UserName = systemid[1];
          HostName = systemid[2];
        }
      }
    }

    /// <summary>
    /// Start builds it from the crash time; ImportProcessingMeta may override it. It forms the part
    /// of SessionString before the first '@'.
    /// </summary>
    public string UniqueId
    {
      get
      {
        lock (_access)
          return _uniqueId;
      }
      set
      {
        lock (_access)
          _uniqueId = value;
        base.OnPropertyChanged("UniqueId");
        base.OnPropertyChanged("SessionString");
      }
    }

    /// <summary>
    /// Gives "UniqueId@arch@user@host". ImportProcessingMeta splits a stored session string at its
    /// first '@' to recover UniqueId and SystemId.
    /// </summary>
    public string SessionString
    {
      get
      {
        lock (_access)
          return UniqueId + "@" + SystemId;
      }
    }

    private string _embeddedSessionString = "";
    /// <summary>
    /// Sent as the gameSessionString header only when it is non-empty.
    /// </summary>
    public string EmbeddedSessionString
    {
      get
      {
        lock (_access)
          return _embeddedSessionString;
      }
      set
      {
        lock (_access)
          _embeddedSessionString = value;
        base.OnPropertyChanged("EmbeddedSessionString");
      }
    }

    public Dictionary<string, string> EnvironmentDict = new Dictionary<string, string>();

    private bool _isGameBinary = true;
    /// <summary>
    /// Starts true. It selects crash_file_archive.zip as the archive name, sets the isGame header,
    /// turns NetCrash into Crash in Debugger, and skips collectors marked incompatible with Game.
    /// </summary>
    public bool IsGameBinary
    {
      get
      {
        lock (_access)
          return _isGameBinary;
      }
      set
      {
        lock (_access)
          _isGameBinary = value;
        base.OnPropertyChanged("IsGameBinary");
      }
    }

    /// <summary>
    /// Sent as the Database header whenever it is non-empty.
    /// </summary>
    private String _ticketTrackDatabase = "Tiger";

    /// <summary>
    /// Holds the RelatedFile entries read from the metadata file. InvokeUploader appends them to
    /// the headers of every upload group.
    /// </summary>
    private List<NameValuePair> _additionalUploadHeaders = new List<NameValuePair>();

    #endregion
    #region Ticket Building Fields

    /// <summary>
    /// Identifies the primary parcel: it is the parcel's FileGuid, the fileGuid header, and the
    /// upload name for bug, info and out-of-sync tickets. The metadata file may replace it.
    /// </summary>
    public Guid FileUploadGuid = Guid.NewGuid();

    /// <summary>
    /// This placeholder is replaced only in live mode, by the version read from ExeFullPath. A
    /// failed read keeps the placeholder.
    /// </summary>
    public string BuildString = $"1.00000.00.00.00.0000.unknown.debug";

    /// <summary>
    /// Replaced when ticket_info.xml loads successfully. Halt and PrimaryStack are carried over
    /// from the previous instance. It is saved back before upload when Halt is set.
    /// </summary>
    public TicketInfo TicketInfo = new TicketInfo();
    private ProcessSpecificTicketFlags _processTicketFlags;
    public ProcessSpecificTicketFlags ProcessTicketFlags
    {
      get
      {
        lock (_access)
          return _processTicketFlags;
      }
      set
      {
        lock (_access)
          _processTicketFlags = value;
        base.OnPropertyChanged("ProcessTicketFlags");
      }
    }

    private string _ticketLogDirectory;
    /// <summary>
    /// The setter stores the full absolute path. Paths combined from it therefore have the same
    /// form as FileInfo and DirectoryInfo FullName values, which is what GetSessionFiles compares
    /// them against. GetFullPath throws on a null or empty value.
    /// </summary>
    public string TicketLogDirectory
    {
      get
      {
        lock (_access)
          return _ticketLogDirectory;
      }
      set
      {
        lock (_access)
          _ticketLogDirectory = System.IO.Path.GetFullPath(value);
        base.OnPropertyChanged("TicketLogDirectory");
      }
    }

    private TerminationFlag _terminationOption;
    /// <summary>
    /// With KillProcess, Debugger terminates the target after the minidump has been written
    /// successfully.
    /// </summary>
    public TerminationFlag TerminationOption
    {
      get
      {
        lock (_access)
          return _terminationOption;
      }
      set
      {
        lock (_access)
          _terminationOption = value;
        base.OnPropertyChanged("TerminationOption");
      }
    }

    private bool _noUpload;
    /// <summary>
    /// InvokeUploader returns after the upload groups and headers are prepared but before any
    /// zipping.
    /// </summary>
    public bool NoUpload
    {
      get
      {
        lock (_access)
          return _noUpload;
      }
      set
      {
        lock (_access)
          _noUpload = value;
        base.OnPropertyChanged("NoUpload");
      }
    }

    private bool _zipNoUpload;
    /// <summary>
    /// Passed to TicketZipAndUpload, so the archive is still built. Unlike NoUpload, it only
    /// changes what the Uploader does.
    /// </summary>
    public bool ZipButNoUpload
    {
      get
      {
        lock (_access)
          return _zipNoUpload;
      }
      set
      {
        lock (_access)
          _zipNoUpload = value;
        base.OnPropertyChanged("ZipButNoUpload");
      }
    }

    /// <summary>
    /// This and the three flags that follow are computed from UploadType; none of them has storage
    /// of its own.
    /// </summary>
    public bool IsBugNow
    {
      get
      {
        lock (_access)
          if (this.UploadType == UploadTypes.BugNow)

            return true;
          else

            return false;
      }
    }

    public bool IsBugNowLite
    {
      get
      {
        lock (_access)
          if (this.UploadType == UploadTypes.BugLite)

            return true;
          else

            return false;
      }
    }

    public bool IsOutOfSync
    {
      get
      {
        lock (_access)
          if (this.UploadType == UploadTypes.OutOfSync)

            return true;
          else

            return false;
      }
    }

    public bool IsInfoTicket
    {
      get
      {
        lock (_access)
          if (this.UploadType == UploadTypes.Info)

            return true;
          else

            return false;
      }
    }

    bool _doDeleteMinidump = false;
    /// <summary>
    /// When set, the minidump is deleted after the Critical and General tiers. Collectors in those
    /// tiers and in earlier tiers can still read it.
    /// </summary>
    public bool DoDeleteMinidump
    {
      get { lock (_access) return _doDeleteMinidump; }
      set { lock (_access) { _doDeleteMinidump = value; } base.OnPropertyChanged("DoDeleteMinidump"); }
    }

    // Key - Assembly
    //     - Collector Methods
    private Dictionary<String, Assembly> _collectorList = new Dictionary<String, Assembly>();
    /// <summary>
    /// Names are lower-cased before insertion, so registering a name twice, even with different
    /// casing, makes Dictionary.Add throw before the methods are enumerated. Collectors are
    /// appended to _collectorParms in registration order, and the progress maximum is recomputed.
    /// </summary>
    public void AddCollector(String name, Assembly binary) { lock (_access) { _collectorList.Add(name.ToLower(), binary); this.EnumerateCollectorMethods(name, binary); return; } }
    /// <summary>
    /// The ordered list of automatic collectors from every registered assembly. RunCollectors walks
    /// it once per tier, and its count divides the Collectors share of progress.
    /// </summary>
    private List<CollectorParams> _collectorParms = new List<CollectorParams>();
    /// <summary>
    /// Threads of non-exclusive collectors marked SpansTiers. They are not joined at the end of
    /// their own tier; Debugger joins them after the PreUpload tier.
    /// </summary>
    private List<CollectorThread> _spanningThreads = new List<CollectorThread>();

    private string _uploadLabel;

    /// <summary>
    /// When set, it is added as a second parcelLabel header after the default label. The header
    /// list keeps both entries.
    /// </summary>
    public String UploadLabel
    {
      get
      {
        lock (_access)
          return _uploadLabel;
      }
      set
      {
        lock (_access)
          _uploadLabel = value;
        base.OnPropertyChanged("UploadLabel");
      }
    }

    private UInt32 _userInputWaitTime = 4500;
    public UInt32 UserInputWaitTime
    {
      get
      {
        lock (_access)
          return _userInputWaitTime;
      }
      set
      {
        lock (_access)
          _userInputWaitTime = value;
        base.OnPropertyChanged("UserInputWaitTime");
      }
    }

    private UInt64 _jit;
    public UInt64 JIT
    {
      get
      {
        lock (_access)
          return _jit;
      }
      set
      {
        lock (_access)
          _jit = value;
        base.OnPropertyChanged("JIT");
      }
    }

    private bool _abortIt = false;
    /// <summary>
    /// Its backing field is passed by ref into AbortableJoin, so a wait already in progress can
    /// observe a change. It is also checked before each collector starts, and it is set when disk
    /// space runs short.
    /// </summary>
    public bool AbortIt
    {
      get
      {
        lock (_access)
          return _abortIt;
      }
      set
      {
        lock (_access)
          _abortIt = value;
        base.OnPropertyChanged("AbortIt");
      }
    }

    /// <summary>
    /// Kept as a double so fractional collector shares add up exactly; the ProgressMax getter
    /// truncates it to an int.
    /// </summary>
    private double _progressMax = 0;
    public int ProgressMax
    {
      get
      {
        lock (_access)
          return (int) _progressMax;
      }
      set
      {
        lock (_access)
          _progressMax = value;
        base.OnPropertyChanged("ProgressMax");
        base.OnPropertyChanged("ProgressPercent");
      }
    }

    private double _progress = 0;
    public int Progress
    {
      get
      {
        lock (_access)
          return (int)_progress;
      }
    }

    /// <summary>
    /// Gives a fraction from 0 to 1, not a percentage: 5050 out of 10100 reads as 0.5.
    /// </summary>
    public double ProgressPercent
    {
      get
      {
        lock (_access)
          return _progress / _progressMax;
      }
    }

    /// <summary>
    /// Adds increment times the stage weight and clamps the result at the maximum. For Collectors,
    /// the increment is first divided by the number of registered collectors. With 4 collectors,
    /// each report of 100 adds 100/4*29 = 725, and all four together add 2900. The double cast
    /// keeps 100/3 at 33.33 rather than 33. With no collectors, the division gives infinity, which
    /// clamps to the maximum.
    /// </summary>
    public void IncrementProgress(ProgressScale category, Int32 increment)
    {
      lock (_access)
      {
        Double temp = 0;
        if (category == ProgressScale.Collectors)
        {
          temp = _progress + (((Double)increment / _collectorParms.Count) * (Int32)category);
        }
        else
        {
          temp = _progress + ((Double)increment * (Int32)category);
        }
        if (temp >= _progressMax)
        {
          _progress = _progressMax;
        }
        else
        {
          _progress = temp;
        }
      }

      base.OnPropertyChanged("Progress");
      base.OnPropertyChanged("ProgressPercent");
    }

    /// <summary>
    /// Same arithmetic as the Int32 overload for fractional increments; GetModuleInformation uses
    /// it with 100.0.
    /// </summary>
    public void IncrementProgress(ProgressScale category, Double increment)
    {
      lock (_access)
      {
        Double temp = 0;
        if (category == Engine.ProgressScale.Collectors)
        {
          temp = _progress + (increment / _collectorParms.Count) * (Int32)category;
        }
        else
        {
          temp = _progress + (increment * (Int32)category);
        }
        if (temp >= _progressMax)
        {
          _progress = _progressMax;
        }
        else
        {
          _progress = temp;
        }
      }

      base.OnPropertyChanged("Progress");
      base.OnPropertyChanged("ProgressPercent");
    }

    /// <summary>
    /// 101 weight units times 100 gives 10100. This matches the convention that each stage reports
    /// up to 100 for its full share.
    /// </summary>
    private void UpdateProgressMax()
    {
      this.ProgressMax = ((Int32)ProgressScale.Zip + (Int32)ProgressScale.Symbols + (Int32)ProgressScale.VersionStamps + (Int32)ProgressScale.SessionIDLookup + (Int32)ProgressScale.MiniDumpSave + (Int32)ProgressScale.Upload + (Int32)ProgressScale.Collectors) * 100;
    }

    /// <summary>
    /// The next four fields track virtual-memory region sizes across the minidump callbacks, which
    /// MiniDumpHandler resets and accumulates.
    /// </summary>
    private UInt64 _miniDumpVmTotal;
    private UInt64 _miniDumpVmCurrentSum;
    private UInt64 _miniDumpVmFirstAddress;
    private Int32 _miniDumpVmPass;

    /// <summary>
    /// Callback for minidump writing. It sums region sizes, resets its counters when the
    /// WriteKernelMinidump callback arrives, traces read failures, and always returns 1. Any
    /// exception inside is swallowed so the dump write continues.
    /// </summary>
    [AllowReversePInvokeCalls()]
    internal Int32 MiniDumpHandler
    (
        [In] IntPtr CallbackParam,
        [In, MarshalAs(UnmanagedType.Struct)] ref MINIDUMP_CALLBACK_INPUT CallbackInput,
        [In, Out, MarshalAs(UnmanagedType.Struct)] ref MINIDUMP_CALLBACK_OUTPUT CallbackOutput
    )
    {
      try
      {
        // The first base address seen marks the start of a pass. Each time it reappears the pass
        // counter goes up. Sizes seen while the counter is 2 go into the current sum, and all
        // others go into the total. For example, regions A, B, then A again: A and B add to the
        // total, then the second A and everything after it add to the current sum.
        if (CallbackInput.CallbackType == MINIDUMP_CALLBACK_TYPE.IncludeVmRegionCallback)
        {
          if (_miniDumpVmFirstAddress == 0)

            _miniDumpVmFirstAddress = CallbackOutput.VmRegion.BaseAddress;
          if (_miniDumpVmFirstAddress == CallbackOutput.VmRegion.BaseAddress)

            _miniDumpVmPass++;

          if (_miniDumpVmPass == 2)

            _miniDumpVmCurrentSum += CallbackOutput.VmRegion.RegionSize;
          else

            _miniDumpVmTotal += CallbackOutput.VmRegion.RegionSize;
          // Tells the dump writer to keep enumerating regions.
          CallbackOutput.Continue = 1;
        }

        if (CallbackInput.CallbackType == MINIDUMP_CALLBACK_TYPE.WriteKernelMinidumpCallback)
        {
          // reset the counter since this is the beginning callback.
          _miniDumpVmTotal = 0;
          _miniDumpVmCurrentSum = 0;
          _miniDumpVmFirstAddress = 0;
          _miniDumpVmPass = 0;
        }

        if (CallbackInput.CallbackType == MINIDUMP_CALLBACK_TYPE.ReadMemoryFailureCallback)
        {
          Trace.TraceInformation("crashdump: {0} size: {1,9} @ 0x{2:X} ec: 0x{3:X8}",
              CallbackInput.CallbackType.ToString("G"),
              CallbackInput.ReadMemoryFailure.Bytes,
              CallbackInput.ReadMemoryFailure.Offset,
              CallbackInput.ReadMemoryFailure.FailureStatus);
          // Yes, tell it to skip the invalid address and jump to the next block.
          CallbackOutput.VmRegion.BaseAddress = 0;
        }

      }
      catch (Exception) { }

      return 1;
    }


    /// <summary>
    /// Created by InitializePostTargetProcessId; it must exist before Debugger reaches
    /// InvokeUploader.
    /// </summary>
    private Uploader _uploaderObj = null;
    public Uploader UploaderObj
    {
      get
      {
        lock (_access)
          return _uploaderObj;
      }
      set
      {
        lock (_access)
          _uploaderObj = value;
        base.OnPropertyChanged("UploaderObj");
      }
    }

    private bool _abortUI = false;
    public bool AbortUI
    {
      get
      {
        lock (_access)
          return _abortUI;
      }
      set
      {
        lock (_access)
          _abortUI = value;
        base.OnPropertyChanged("AbortUI");
      }
    }

    private bool _isUploadSuccess = false;
    /// <summary>
    /// Set from the result of TicketZipAndUpload. It stays false when uploading is skipped or
    /// aborted.
    /// </summary>
    public bool IsUploadSuccess
    {
      get
      {
        lock (_access)
          return _isUploadSuccess;
      }
      set
      {
        lock (_access)
          _isUploadSuccess = value;
        base.OnPropertyChanged("IsUploadSuccess");
      }
    }

    private UploadTypes _uploadType;
    public UploadTypes UploadType
    {
      get
      {
        lock (_access)
          return _uploadType;
      }
      set
      {
        lock (_access)
          _uploadType = value;
        base.OnPropertyChanged("UploadType");
        base.OnPropertyChanged("IsBugNow");
        base.OnPropertyChanged("IsInfoTicket");
      }
    }

    private string _uploadSubType;
    /// <summary>
    /// Sent as uploadSubType whenever it is not null, including an empty string.
    /// </summary>
    public string UploadSubType
    {
      get
      {
        lock (_access)
          return _uploadSubType;
      }
      set
      {
        lock (_access)
          _uploadSubType = value;
        base.OnPropertyChanged("UploadSubType");
      }
    }

    private string _toolTipText;
    public string ToolTipText
    {
      get
      {
        lock (_access)
          return _toolTipText;
      }
      set
      {
        lock (_access)
          _toolTipText = value;
        base.OnPropertyChanged("ToolTipText");
      }
    }

    private StatusCategories _status;
    public StatusCategories Status
    {
      get
      {
        lock (_access)
          return _status;
      }
      set
      {
        lock (_access)
          _status = value;
        base.OnPropertyChanged("Status");
      }
    }

    private bool _userTextEntered = false;
    /// <summary>
    /// Set to true by Debugger when crash_user_input.txt is found in the staging directory.
    /// </summary>
    public bool UserTextEntered
    {
      get
      {
        lock (_access)
          return _userTextEntered;
      }
      set
      {
        lock (_access)
          _userTextEntered = value;
        base.OnPropertyChanged("UserTextEntered");
      }
    }

    private bool _isUserTextFromCommandLine = false;
    public bool IsUserTextFromCommandLine
    {
      get
      {
        lock (_access)
          return _isUserTextFromCommandLine;
      }
      set
      {
        lock (_access)
          _isUserTextFromCommandLine = value;
        base.OnPropertyChanged("IsUserTextFromCommandLine");
      }
    }

    private string _userText = "";
    /// <summary>
    /// When not empty, it is sent as uploadDescription, truncated to 2048 characters.
    /// </summary>
    public string UserText
    {
      get
      {
        lock (_access)
          return _userText;
      }
      set
      {
        lock (_access)
          _userText = value;
        base.OnPropertyChanged("UserText");
      }
    }
    #endregion
    /// <summary>
    /// Static, so every Engine instance shares this one SHA1 instance. Start uses it to turn the
    /// MAC address into the reported host name.
    /// </summary>
    static System.Security.Cryptography.HashAlgorithm _hasher = new System.Security.Cryptography.SHA1CryptoServiceProvider();
    /// <summary>
    /// Auto-reset, and signalled once by Debugger after the PreAttach collectors. Only one waiter
    /// is released per signal.
    /// </summary>
    public AutoResetEvent StartUI = new AutoResetEvent(false);
    #endregion

    #region Methods
    #region Construction
    /// <summary>
    /// The default architecture comes from this process's own bitness.
    /// InitializePostTargetProcessId overrides it from the target when attaching live. This
    /// assembly is registered as the first collector source.
    /// </summary>
    public Engine()
    {
      if (Environment.Is64BitProcess)
      {
        this.ProcessArchitecture = IMAGE_FILE_MACHINE.IMAGE_FILE_MACHINE_AMD64;
      }
      else
      {
        this.ProcessArchitecture = IMAGE_FILE_MACHINE.IMAGE_FILE_MACHINE_I386;
      }
      this.AddCollector("RetailTicketDbg", Assembly.GetExecutingAssembly());
    }

    /// <summary>
    /// The finalizer removes the lock file, so an Engine that is collected without Cleanup does not
    /// leave its directory marked as in progress.
    /// </summary>
    ~Engine() { UnlockLogDirectory(); }

    public void InitializePostTargetProcessId(UInt32 pid)
    {
      this.ProcessId = pid;

      // The Uploader needs this engine; every ticket is pointed at the crash upload path.
      UploaderObj = new Uploader(this);

      UploaderObj.TicketUploaders.Add(Utils.CrashUploadPath);

      // In dump mode, the dump's file name, extension included, stands in for the process name.
      if (InDmpMode)
      {
        ProcessFileName = Path.GetFileName(CrashDumpFullPath);
      }
      else if (!IsInfoTicket && !IsBugNowLite && !IsOutOfSync)
      {
        // Only crash and bug-now tickets attach live here, so UploadType and InDmpMode must be set
        // before this call.
        ProcessArchitecture = ProcessEx.GetArchitecture(ProcessId); // Override determining architecture when connecting live

        using (var searcher = new ManagementObjectSearcher("select * from Win32_Process where ProcessId = " + ProcessId))
        using (var results = searcher.Get())
        {
          foreach (ManagementObject wmiproc in results)
          {
            // Only fills a name that is still empty, so a name set beforehand wins over WMI.
            if (string.IsNullOrEmpty(ProcessFileName))
            {
              ProcessFileName = wmiproc["Name"].ToString();
            }

            // A null ExecutablePath column makes ToString throw. The exception is caught, and both
            // paths keep their previous values.
            try
            {
              RawExeFullPath = wmiproc["ExecutablePath"].ToString();
              ExeFullPath = RawExeFullPath;
              // The prefix is removed only from the local copy. ExeFullPath changes only if
              // another ':' appears past index 1; everything from that last colon onward is then
              // dropped, so \\?\C:\a\b.exe:x becomes C:\a\b.exe. For \\?\C:\a\b.exe the last colon
              // is at index 1, and ExeFullPath keeps the raw prefixed path.
              if (RawExeFullPath.StartsWith(@"\\?\"))
              {
                string value = RawExeFullPath.Replace(@"\\?\", "");
                int lastDelimiter = value.LastIndexOf(':');
                if (lastDelimiter > 1)
                {
                  ExeFullPath = value.Substring(0, lastDelimiter);
                }
              }

            }
            catch (Exception) { }

            try
            {
              CommandLine = wmiproc["CommandLine"].ToString();
            }
            catch (Exception) { }

            //Retrieving the first value is all we need.
            break;
          }
        }

        this.ProcessSnapshot = ProcessEx.GetProcessSnapshot();
        // ProcessObject must already be set here; this is the only read of MainWindowTitle.
        WindowTitle = ProcessObject.MainWindowTitle;
      }

      // A directory chosen earlier by the caller is kept. Otherwise the name is the local
      // timestamp followed by _uniquePiece. For target 1234 seen from process 5678, the name ends
      // "_1234.5678". Ticket types that are not live use only this process's id, and a zero
      // ProcessId keeps the random piece.
      if (String.IsNullOrEmpty(TicketLogDirectory))
      {
        if (IsInfoTicket || IsBugNowLite || IsBugNow || IsOutOfSync)
        {
          _uniquePiece = Win32.GetCurrentProcessId().ToString();
        }
        else if (ProcessId != 0)
        {
          _uniquePiece = ProcessId.ToString() + '.' + Win32.GetCurrentProcessId().ToString();
        }

        String dateStamp = String.Format("{0}_{1}", DateTime.Now.ToString("yyyyMMdd_HHmmss"), _uniquePiece);
        TicketLogDirectory = PathEx.Combine(Path.GetTempPath(), "garrirex_ticket", dateStamp);
      }
    }

    /// <summary>
    ///    Follow a format consistent with our other collector dirs.
    /// </summary>
    public void CreateLogDirectory()
    {
      // Fails fast when no directory has been chosen, so InitializePostTargetProcessId or an
      // explicit TicketLogDirectory must come first.
      if (String.IsNullOrEmpty(TicketLogDirectory))
      {
        throw new ArgumentNullException("TicketLogDirectory");
      }

      // CreateDirectory does nothing if the directory already exists, which allows it to be
      // reused.
      Directory.CreateDirectory(TicketLogDirectory);
      try
      {
        // The lock file tells PurgeOldStagingDirectories to spare this directory for up to a day.
        // If writing it fails, the error is ignored and the directory simply carries no mark.
        string wip_lock = PathEx.Combine(TicketLogDirectory, "tt.InProgress.txt");
        if (!File.Exists(wip_lock))
        {
          File.WriteAllText(wip_lock, "Running...");
        }
      }
      catch { }
    }

    /// <summary>
    /// Removes our work-in-progress lock file in the directory we will be uploading.
    /// Does nothing if we have previously unlocked this directory. 
    /// PurgeOldStagingDirectories() is expected to run the next time a ticket process is launched.
    /// </summary>
    public void UnlockLogDirectory()
    {
      if (string.IsNullOrEmpty(TicketLogDirectory))
      {
        return;
      }
      // This path must match the one written by CreateLogDirectory and the one excluded by
      // InvokeUploader's blacklist. DeleteWithPrejudice runs only when the file exists.
      string wip_lock = PathEx.Combine(TicketLogDirectory, "tt.InProgress.txt");
      if (File.Exists(wip_lock))
      {
        FileEx.DeleteWithPrejudice(wip_lock);
      }
    }
    #endregion
    #region Ticket Construction
    /// <summary>
    /// Call after InitializePostTargetProcessId. In live mode it reads ProcessObject, and the
    /// Debugger thread it starts works inside TicketLogDirectory.
    /// </summary>
    internal void Start()
    {
      UInt32 msec = Win32.GetTickCount();
      // Example: a crash time of Monday 14:05:09, a tick count ending in 4321, and piece
      // "1234.5678" give "Mon_<MMddyyyy>_140509_3211234.5678". The millisecond remainder and the
      // piece are joined with no separator.
      UniqueId = CrashDateTime.ToString("ddd_MMddyyyy_HHmmss", _english) + "_" + (msec % 1000).ToString() + _uniquePiece;

      // Trace out the arguments passed in to us to include in the trace log.
      Trace.TraceInformation("Process Specific Options: {0}", ProcessTicketFlags.ToString("G"));

      // If we are in dump mode. Try and get all of our process information from the command line.
      if (InDmpMode)
      {
        Trace.TraceInformation("Ticket Generated from Crash Dump: {0}", CrashDumpFullPath);
        Trace.TraceInformation("Dump Processor CLR: {0}", System.Environment.Version);
      }
      else if (IsInfoTicket)
      {
        Trace.TraceInformation("Info Ticket Generated from Files: {0}", ProcessFileName);
      }
      else if (IsBugNowLite)
      {
        Trace.TraceInformation("Bug Lite Generated from Files: {0}", ProcessFileName);
      }
      else if (IsOutOfSync)
      {
        Trace.TraceInformation("Out Of Sync Ticket Generated from Files: {0}", ProcessFileName);
      }
      else
      {
        // we're connecting live. Grab some details worth having from the process and prepare to figure out some more
        ProcessStartDateTime = ProcessObject.StartTime;

        // A failed open is only traced. Later steps, including the memory query and the minidump,
        // then run with a zero handle.
        ProcessHandle = Win32.OpenProcess(PROCESS_ACCESS.PROCESS_ALL_ACCESS, 0, (Int32)ProcessId);
        if (ProcessHandle == IntPtr.Zero)
        {
          Trace.TraceWarning("Unable to open the process, stuff is going to fail (ec: {0})\r\n", Marshal.GetLastWin32Error());
        }

        Trace.TraceInformation("Process Details PID: {0}", ProcessId);
        Trace.TraceInformation("Process Details Name: {0}", ProcessFileName);
        Trace.TraceInformation("Process Details Path: {0}", this.RawExeFullPath);
        Trace.TraceInformation("Process Details Args: {0}", CommandLine);
        Trace.TraceInformation("Process Details Title: {0}", WindowTitle);
        Trace.TraceInformation("Process Details WS Consumption: {0:##,0} bytes", ProcessObject.WorkingSet64);
        Trace.TraceInformation("Process Details PF Consumption: {0:##,0} bytes", ProcessObject.PagedMemorySize64);
        Trace.TraceInformation("Process Details VM Consumption: {0:##,0} bytes", ProcessObject.VirtualMemorySize64);
        try
        {
          // cb must hold the structure size before the call. Any failure leaves the stats at their
          // defaults.
          _processMemoryStats.cb = (UInt32)Marshal.SizeOf(_processMemoryStats);
          Win32.K32GetProcessMemoryInfo(ProcessHandle, out _processMemoryStats, (UInt32)Marshal.SizeOf(_processMemoryStats));
        }
        catch { }
        try
        {
          // Hours come from TotalHours, so an uptime beyond one day shows as, for example,
          // 27:03:04.005 rather than wrapping.
          TimeSpan processOSUptimeSpan = DateTime.Now - ProcessObject.StartTime;
          Trace.TraceInformation("Process Details Up Time: {0}:{1}:{2}.{3}", (int)processOSUptimeSpan.TotalHours, processOSUptimeSpan.Minutes.ToString("D2"), processOSUptimeSpan.Seconds.ToString("D2"), processOSUptimeSpan.Milliseconds.ToString("D3"));
        }
        catch { }
        try
        {
          BuildString = Utils.GetAppVersion(ExeFullPath);
        }
        catch { }
      }

      // The unhashed machine name is used only when this per-user registry value is true.
      // Otherwise the host name becomes a hash computed from the MAC address.
      if (RegistryEx.GetValue(@"HKEY_CURRENT_USER\SOFTWARE\Talvavex\Destiny 2\Crash Handling", "Unhashed Hostname", false))
      {
        HostName = Environment.MachineName;
      }
      else
      {
        HostName = _hasher.ComputeHash(Utils.GetMacAddress(), 7);
      }
      // A Thread created this way is a foreground thread, so the process stays alive until
      // Debugger returns. WaitForDebuggerExit joins it.
      _debuggerThread = new Thread(this.Debugger);
      _debuggerThread.Start();
    }

    /// <summary>
    /// Does nothing if Start has not created the thread yet.
    /// </summary>
    public void WaitForDebuggerExit()
    {
      if (_debuggerThread != null)
      {
        _debuggerThread.Join();
      }
    }

    public void Cleanup()
    {
      UnlockLogDirectory();
    }

    private Thread _debuggerThread = null;

    /// <summary>
    /// Body of the inspection thread. The steps run in this order: import metadata, run PreAttach
    /// collectors, signal the UI, hash modules, write the minidump, run the remaining tiers, join
    /// spanning threads, check disk space, upload, then purge and unlock. Any exception that
    /// escapes a step lands in the outer catch and marks the ticket Error.
    /// </summary>
    internal void Debugger()
    {
      try
      {
        Trace.TraceInformation("Inspection Thread Started");

        // Runs first, because it can replace names, ids, upload type, guid and crash time, which
        // the later steps read.
        string meta = PathEx.Combine(TicketLogDirectory, "processing.metadata.xml");
        ImportProcessingMeta(meta);
        //try and load some information about the build process embedded in the build itself
        string ticketMeta = PathEx.Combine(TicketLogDirectory, "ticket_info.xml");
        // If Load throws, the assignment never happens and the previous TicketInfo stays in place.
        if (File.Exists(ticketMeta))
        {
          try
          {
            //We *require* the halt reason to be in the ticket. In debug mode, w/ no XML in DbgHelp we need to rely
            //on the api interface for that data.
            String halt = this.TicketInfo.Halt;
            String stack = this.TicketInfo.PrimaryStack;
            this.TicketInfo = TicketInfo.Load(ticketMeta);
            this.TicketInfo.Halt = halt;
            this.TicketInfo.PrimaryStack = stack;
          }
          catch (Exception ex) { Trace.TraceError("Error parsing {0}: {1}", "ticket_info.xml", ex.Title()); }
        }

        // PreAttach collectors finish before StartUI is signalled, so the UI sees whatever they
        // produced.
        RunCollectors(CollectorTiers.PreAttach);

        StartUI.Set();

        // ForceUpload is added on every run, whatever flags the caller passed.
        ProcessTicketFlags |= ProcessSpecificTicketFlags.ForceUpload;

        GetModuleInformation(TicketLogDirectory);

        // Only a live crash or bug-now target that has not been aborted gets a fresh minidump.
        if (!AbortIt && !this.InDmpMode && !this.IsInfoTicket && !this.IsBugNowLite && !this.IsOutOfSync)
        {
          string mdmp_FullPath = PathEx.Combine(TicketLogDirectory, Utils.MiniDumpFileName.Default);
          CrashDumpFullPath = mdmp_FullPath;

          try
          {
            ProcessEx.CreateMiniDumpThrow(ProcessHandle, ProcessId, mdmp_FullPath, Utils.MinidumpFlags, this);
            // Termination, and the optional event signal before it, happen only after the dump has
            // been written. A dump failure throws before this point and leaves the target running.
            if (TerminationOption == TerminationFlag.KillProcess)
            {
              if (EventId > 1)
              {
                Win32.SetEvent(IntPtr.Add(IntPtr.Zero, EventId));
              }
              Trace.TraceInformation("Terminating the process with exit code 0xD1E");
              Win32.TerminateProcess(ProcessHandle, 0xD1Eu);
            }
            // After this the handle is closed and ProcessObject is null, so later tiers cannot use
            // the live process. Exceptions other than the two caught below propagate to the outer
            // catch.
            OnTargetShutdown();

          }
          catch (COMException ex)
          {
            Trace.TraceInformation("Minidump error: {0} 0x{1:X8}", ex.Title(), ex.ErrorCode);
          }
          catch (NtStatusException ex)
          {
            Trace.TraceInformation("Process Clone error: {0} 0x{1:X8}", ex.Title(), ex.NTSTATUS);
          }
        }
        // An abort ends the thread here with no upload and no status change. The lock file stays
        // until Cleanup or the finalizer removes it.
        if (AbortIt) { OnTargetShutdown(); return; }
        Status = StatusCategories.Running;

        /* 
         * When in any of the integrated modes, we can read the requested type the integrated app. 
         * Some things rely on knowing things about the binaries we're collecting from, in general.
         */
        if (File.Exists(PathEx.Combine(TicketLogDirectory, "processing.metadata.xml")))
        {
          try
          {
            var ticketXml = new XmlDocument();
            ticketXml.Load(PathEx.Combine(TicketLogDirectory, "processing.metadata.xml"));
            UploadType = (UploadTypes)Enum.Parse(typeof(UploadTypes), ticketXml.GetValue("uploadType", "Crash"), true);
            ProcessId = ticketXml.GetValue("processId", ProcessId);
          }
          catch (Exception ex)
          {
            Trace.TraceInformation($"{ex.Title()}");
          }
        }

        if (File.Exists(PathEx.Combine(TicketLogDirectory, "crash_user_input.txt")))
        {
          UserText = File.ReadAllText(PathEx.Combine(TicketLogDirectory, "crash_user_input.txt"));
          UserTextEntered = true;
        }

        RunCollectors(CollectorTiers.PreSymbolLoad);

        // The take-home and reprocessing flags are settled before the Critical and General tiers,
        // whose collectors are filtered on IsTakeHome.
        if (IsInfoTicket || IsBugNowLite || IsOutOfSync)
        {
          IsTakeHome = false;
        }
        else
        {
          RequiresReprocessing = true;
        }

        if (IsGameBinary && UploadType == UploadTypes.NetCrash)
        {
          UploadType = UploadTypes.Crash;
        }

        RunCollectors(CollectorTiers.Critical);
        RunCollectors(CollectorTiers.General);
        // Deletion happens after the Critical and General tiers, so collectors up to and including
        // those tiers can read the dump, and it is not uploaded.
        if (DoDeleteMinidump)
        {
          FileEx.DeleteWithPrejudice(PathEx.Combine(TicketLogDirectory, Utils.MiniDumpFileName.Default));
        }

        // The handle is already zero after a live dump, so here this only clears ProcessObject.
        this.OnTargetShutdown();

        RunCollectors(CollectorTiers.PostTerminate);
        RunCollectors(CollectorTiers.PreUpload);

        // We have to do this for now, because we don't have a dependency graph
        foreach (var spanThread in _spanningThreads)
        {
          try
          {
            var timeoutInterval = spanThread.Parameters.Attributes.SuggestedTimeout;
            if (spanThread.Parameters.Attributes.Abortable)
            {
              spanThread.Thread.AbortableJoin(timeoutInterval, ref _abortIt);
            }
            else
            {
              spanThread.Thread.AbortableJoin(Int32.MaxValue, ref _abortIt);
            }
          }
          catch (Exception) { }
        }

        // Requires free space on the staging drive to be at least the size of the staging
        // directory. With 500 MB staged and 300 MB free, the run aborts with an IOException, which
        // the outer catch turns into status Error.
        DriveInfo driveInfo = new DriveInfo(TicketLogDirectory);

        if (((UInt64)driveInfo.AvailableFreeSpace) < DirectoryEx.GetDirectorySize(TicketLogDirectory, UInt64.MaxValue))
        {
          AbortIt = true;
          String reason = String.Format("Not enough HDD space to create a Ticket ({0:#,0} bytes free)", driveInfo.AvailableFreeSpace);
          throw new IOException(reason);
        }

        Trace.TraceInformation("Finished collecting data, preparing for upload {0}.", DateTime.Now.ToTicketDateTimeString());
        try
        {
          if (DoInternalCrashNow)

            throw new Exception("Crashing now");
          // A returned message, even "User Aborted" or the NoUpload text, is reported as success.
          // Only an exception produces Error.
          String uploadDetails = InvokeUploader();
          UpdateProgressSuccess(uploadDetails, "");
        }
        catch (Exception ex)
        {
          UpdateProgressFailed("Upload Failed", ex.Message);
          ex.TraceErrorException("Error in the upload stage");
          ex.TraceWriteException();
        }

        // Purge runs while this ticket's own lock file still exists, so its own directory is
        // skipped. The unlock follows, and both run after upload failures too.
        try
        {
          PurgeOldStagingDirectories();
          UnlockLogDirectory();
        }
        catch (Exception ex)
        {
          ex.TraceInformationException("Post upload operation failure");
          ex.TraceWriteException();
        }

        Trace.TraceInformation("Inspection Thread Finishing at {0}", DateTime.Now.ToTicketDateTimeString());
      }
      catch (Exception ex)
      {
        ex.TraceErrorException("Fault on the Inspection thread");
        ex.TraceWriteException();
        UpdateProgressFailed("Fault on the Inspection thread", ex.Message);
      }
    }

    /// <summary>
    /// Turns the staging directory into upload groups. It chooses the archive name, marks top-level
    /// files and folders for the primary parcel, and builds headers for every group before calling
    /// the Uploader. It throws when zipping or upload fails, which Debugger turns into status
    /// Error.
    /// </summary>
    private string InvokeUploader()
    {
      if (AbortIt)
      {
        return "User Aborted";
      }
      var TicketPath = "unknown";
      var TicketTime = DateTime.Now;
      // ticket_info.xml is rewritten only when a halt reason exists, so it is picked up as a
      // staging file below.
      if (!String.IsNullOrEmpty(this.TicketInfo.Halt))
      {
        this.TicketInfo.Save(PathEx.Combine(TicketLogDirectory, "ticket_info.xml"));
      }
      var TicketProject = "tiger";
      TicketPath = GetUploadName(true);
      // The first matching type wins: bug-now or bug-lite gives "bug_<guid>.zip", out-of-sync
      // gives "oos_<guid>.zip", info gives "info_<guid>.zip", and otherwise the game flag chooses
      // between the crash and netcrash archive names.
      var fileName = "netcrash_file_archive.zip";
      if (this.IsBugNow || this.IsBugNowLite)
      {
        fileName = String.Format("bug_{0}.zip", TicketPath);
      }
      else if (this.IsOutOfSync)
      {
        fileName = String.Format("oos_{0}.zip", TicketPath);
      }
      else if (this.IsInfoTicket)
      {
        fileName = String.Format("info_{0}.zip", TicketPath);
      }
      else if (IsGameBinary)
      {
        fileName = "crash_file_archive.zip";
      }
      else
      {
        fileName = "netcrash_file_archive.zip";
      }

      Trace.TraceInformation("Ticket Session: {0}", this.SessionString);
      Trace.TraceInformation("Ticket Type: {0}", this.UploadType.ToString("G"));
      Trace.TraceInformation("Ticket Build String: {0}", this.BuildString);
      Trace.TraceInformation("Ticket Upload Timestamp: {0}", TicketTime.ToTicketDateTimeString());


      // Keys are lower-cased full paths; only the key matters, and the values are never read. The
      // lock file is excluded from the parcel.
      var blacklist = new Dictionary<string, int>();
      blacklist.Add(PathEx.Combine(TicketLogDirectory, "tt.InProgress.txt").ToLower(), 0);


      // The order matters. Attributes are normalised first, deep directories are replaced by zips
      // next, and only then are the top-level entries listed. The parcel therefore contains the
      // new .zip files, not the directories that were removed.
      this.CleanupUploadFiles(this.TicketLogDirectory);
      this.TurnDeepDirsIntoZips();
      this.GetSessionFiles(this.TicketLogDirectory, blacklist);

      List<NameValuePair> parcelRelatedFileHeaders = new List<NameValuePair>();

      // Every group except the primary parcel is described to the primary parcel as
      // "guid|estimated time|comment", so the primary parcel lists the related uploads.
      foreach (UploadGroup group in UploaderObj.UploadGroups)
      {
        if (group.IsPrimaryParcel)
        {
          continue;
        }

        parcelRelatedFileHeaders.Add("RelatedFile", String.Format("{0}|{1}|{2}", group.FileGuid.ToString(), group.EstimatedUploadTime.ToTicketDateTimeString(), group.Comment));
      }

      foreach (UploadGroup group in UploaderObj.UploadGroups)
      {
        List<NameValuePair> headers;
        if (group.IsPrimaryParcel)
        {
          // The primary parcel gets the fileGuid from GetStandardTicketHeaders plus the
          // related-file headers. Any other group is given its own FileGuid instead.
          headers = GetStandardTicketHeaders(group.Type);
          foreach (NameValuePair headerPair in parcelRelatedFileHeaders)
          {
            headers.Add(headerPair.Name, headerPair.Value);
          }
        }
        else
        {
          headers = GetStandardTicketHeaders(group.Type);
          headers.Add("fileGuid", group.FileGuid.ToString());
        }

        // RelatedFile entries from the metadata file are appended to every group, primary or not.
        foreach (NameValuePair headerPair in _additionalUploadHeaders)
        {
          headers.Add(headerPair.Name, headerPair.Value);
        }

        group.HttpHeaders = headers;
      }

      Dictionary<String, String> genericProperties = new Dictionary<string, string>();
      genericProperties.Add("SessionID", this.SessionString);
      genericProperties.Add("Project", TicketProject);
      genericProperties.Add("Upload Type", this.UploadType.ToString("G").ToLower());
      genericProperties.Add("Ticket Name", TicketPath);
      if (IsTakeHome) { genericProperties.Add("Take Home", "True"); }

      UploaderObj.ZipFileName = fileName;
      UploaderObj.RootDirectory = this.TicketLogDirectory;
      UploaderObj.GeneralProperties = genericProperties;

      if (ZipButNoUpload)
      {
        Trace.TraceInformation("ZipButNoUpload flag is set, no upload will happen");
      }

      // NoUpload returns only after the headers and Uploader settings are assigned, so that state
      // is fully prepared even though nothing is zipped.
      if (NoUpload)
      {
        Trace.TraceInformation("NoUpload flag is set, no zip or upload will happen");
        return "Done. No Upload specified, not uploaded";
      }

      this.IsUploadSuccess = UploaderObj.TicketZipAndUpload(ZipButNoUpload);
      if (this.IsUploadSuccess)
      {
        return "Success";
      }

      Trace.TraceInformation("Zip and upload summary: {0} zip failures, {1} upload failures.", UploaderObj.ZipErrorCount, UploaderObj.UploadErrorCount);


      // The Uploader's last error becomes the inner exception; zip and upload failure counts have
      // already been traced.
      throw new Exception("Unable to send the zip at this time", UploaderObj.LastError);
    }

    /// <summary>
    /// Retrieve a unique representation of this upload session. This method is not expected to be called until after UploadName has been set.
    /// </summary>
    /// <param name="truncate">True to truncate the UploadType portion, false otherwise.</param>
    /// <returns></returns>
    internal string GetUploadName(bool truncate)
    {
      // The duplication here is intentional. It isn't just code smell, we're actually supporting different stuff.
      string uploadName = "unknown";
      // Bug, info and out-of-sync tickets are named by the 36-character guid. Crash tickets use
      // the process file name without its extension, so "app.exe" gives "app". The truncate
      // argument does not change the result.
      if (IsBugNow || IsBugNowLite || IsInfoTicket || IsOutOfSync)
      {
        uploadName = this.FileUploadGuid.ToString("D");
      }
      else
      {
        uploadName = Path.GetFileNameWithoutExtension(ProcessFileName);
      }

      return uploadName;
    }

    /// <summary>
    /// Builds the primary parcel from the top level of the staging directory. Each remaining file
    /// and each subdirectory becomes one entry, and subdirectories are added whole. The parcel's
    /// own output directory is blacklisted. The parcel goes to the front of UploadGroups only if it
    /// has at least one entry. A second call would fail, because the same blacklist key would be
    /// added again.
    /// </summary>
    private void GetSessionFiles(String rootPath, Dictionary<String, Int32> blacklist)
    {
      DirectoryInfo di = new DirectoryInfo(rootPath);

      string descriptor = "retail";

      UploadGroup parcel = new UploadGroup(this.TicketLogDirectory, descriptor, "Primary Parcel", ParcelType.Primary);
      parcel.FileGuid = FileUploadGuid;
      blacklist.Add(PathEx.Combine(this.TicketLogDirectory, parcel.DirectoryName).ToLower(), 1);

      foreach (FileInfo fi in di.GetFiles())
      {
        if (!blacklist.ContainsKey(fi.FullName.ToLower()))
        {
          parcel.AddFile(fi.FullName);
        }

      }

      foreach (DirectoryInfo sdi in di.GetDirectories())
      {
        if (!blacklist.ContainsKey(sdi.FullName.ToLower()))
        {
          parcel.AddFile(sdi.FullName);
        }
      }

      if (parcel.FileEntries.Count > 0)
      {
        UploaderObj.UploadGroups.Insert(0, parcel);
      }
    }

    /// <summary>
    /// Checks each top-level subdirectory of the staging directory. Any whose measured path length,
    /// minus the length of the staging root, is 42 or more is replaced by a sibling .zip holding
    /// its contents under its own name. Other subdirectories are left alone.
    /// </summary>
    private void TurnDeepDirsIntoZips()
    {
      try
      {
        int chopIndex = this.TicketLogDirectory.Length;
        DirectoryInfo di = new DirectoryInfo(this.TicketLogDirectory);
        foreach (DirectoryInfo subDi in di.GetDirectories())
        {
          /*
           * We have to assume the directories are 'this' long - don't forget to use the 8.3 name generator here. Windows will not use
           * the short names for the CLR (and other important locations, so we must be carefull).
           * 
           *           123456789ABCDEF123456789ABCDEF123456789ABCDEF
           * e.g. C:\Program Files (x86)\Microsoft Visual Studio 12.0
           * e.g.          PROGRA~2\MICROS~1.0\Common7\IDE\CLR\      +
           *      Microsoft.VisualStudio.Debugger.ClrCorDebugger.dll
           *      15
           * 
           */
          int pathLen = subDi.GetDirectoryPathLength() - chopIndex;
          if (pathLen >= 42)
          {
            Trace.TraceInformation("Converting directory {0} into a zip", subDi.Name);
            TraceEx.Indent();

            string zipFile = subDi.FullName + ".zip";
            try
            {
              // CreateNew throws if a zip with that name already exists. That lands in the catch
              // below, which deletes the zip path. Update mode needs a stream that can both read
              // and write.
              using (var fStream = new FileStream(zipFile, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Delete))
              {
                using (var zip = new ZipArchive(fStream, ZipArchiveMode.Update))
                {
                  zip.AddDirectory(subDi.FullName, subDi.Name);
                  Directory.Delete(subDi.FullName, true);
                }
              }
            }
            catch (Exception ex)
            {
              ex.TraceInformationException("Unable to zip up a deep directory {0}", subDi.FullName);
              FileEx.DeleteWithPrejudice(zipFile);
            }


            TraceEx.Unindent();
          }
        }
      }
      catch (Exception ex)
      {
        ex.TraceInformationException("Unable to zip up a deep directory.");
        ex.TraceWriteException();
      }
    }

    /// <summary>
    /// Recursively resets attributes to Normal so read-only or hidden files do not block zipping or
    /// deletion. Directories that are reparse points are neither changed nor entered, which keeps
    /// link targets outside the staging directory untouched. Each attribute failure is ignored on
    /// its own.
    /// </summary>
    private void CleanupUploadFiles(String path)
    {
      DirectoryInfo di = new DirectoryInfo(path);
      foreach (FileInfo fi in di.GetFiles())
      {
        try { fi.Attributes = FileAttributes.Normal; }
        catch { }
      }
      foreach (DirectoryInfo subDi in di.GetDirectories())
      {
        if (!subDi.Attributes.HasFlag(FileAttributes.ReparsePoint))
        {
          try { subDi.Attributes = FileAttributes.Directory | FileAttributes.Normal; } catch { }
          this.CleanupUploadFiles(subDi.FullName);
        }
      }
    }

    /// <summary>
    /// Can be called more than once: the handle is closed only while it is non-zero, and it is
    /// reset to zero afterwards.
    /// </summary>
    private void OnTargetShutdown()
    {
      ProcessObject = null;
      if (ProcessHandle != IntPtr.Zero)
      {
        Win32.CloseHandle(ProcessHandle);
        ProcessHandle = IntPtr.Zero;
      }
    }

    /// <summary>
    /// Bug-now and bug-lite share "bug", and Crash and NetCrash share "crash"; any other type gives
    /// "unknown".
    /// </summary>
    public string GetStandardUploadNamePrefix()
    {
      if (this.UploadType == UploadTypes.BugNow || this.UploadType == UploadTypes.BugLite)
      {
        return "bug";
      }

      if (this.UploadType == UploadTypes.Crash || this.UploadType == UploadTypes.NetCrash)
      {
        return "crash";
      }

      if (this.UploadType == UploadTypes.Info)
      {
        return "info";
      }

      if (this.UploadType == UploadTypes.OutOfSync)
      {
        return "outofsync";
      }

      return "unknown";
    }

    /// <summary>
    /// Builds the header list sent with an upload group. The list keeps duplicates, so parcelLabel
    /// can appear twice when UploadLabel is set. fileGuid is included only for the Primary parcel
    /// type; InvokeUploader adds it for the others. For example, a crash ticket for app.exe gets
    /// uploadName "crash_app" and isSessionUnique "1".
    /// </summary>
    private List<NameValuePair> GetStandardTicketHeaders(ParcelType parcelType = ParcelType.Primary)
    {
      List<NameValuePair> headers = new List<NameValuePair>();

      headers.Add("sessionString", this.SessionString);
      if (!String.IsNullOrEmpty(EmbeddedSessionString))
      {
        headers.Add("gameSessionString", EmbeddedSessionString);
      }
      headers.Add("uploadName", String.Format("{0}_{1}", GetStandardUploadNamePrefix(), GetUploadName(true)));
      if (parcelType == ParcelType.Primary)
      {
        headers.Add("fileGuid", FileUploadGuid.ToString());
      }
      headers.Add("ticketDate", CrashDateTime.ToTicketDateTimeString());
      headers.Add("uploadTitle", Path.GetFileNameWithoutExtension(ProcessFileName));
      headers.Add("uploadType", this.UploadType.ToString("G").ToLower());
      if (UploadSubType != null)
      {
        headers.Add("uploadSubType", UploadSubType);
      }
      headers.Add("buildString",  BuildString);

      // Only crash-type tickets are marked session-unique. Every branch sends the numeric parcel
      // type.
      if (IsBugNow || IsBugNowLite || IsOutOfSync)
      {
        headers.Add("isSessionUnique", "0");
        headers.Add("parcelType", ((Int32)parcelType).ToString("d"));
      }
      else if (IsInfoTicket)
      {
        headers.Add("isSessionUnique", "0");
        headers.Add("parcelType", ((Int32)parcelType).ToString("d"));
      }
      else
      {
        headers.Add("isSessionUnique", "1");
        headers.Add("parcelType", ((Int32)parcelType).ToString("d"));
      }
      headers.Add("parcelLabel", "Retail PC Parcel");
      if (IsInfoTicket || IsOutOfSync)
      {
        headers.Add("enableBucketing", "1");
      }
      if (IsGameBinary)
      {
        headers.Add("isGame", "1");
      }
      else
      {
        headers.Add("isGame", "0");
      }

      headers.Add("uploader", "Retail TicketDbg");
      headers.Add("uploaderVersion", Utils.GetAppVersion());
      // SystemId starts with the architecture's friendly name. The platform header is sent only
      // when that name begins with X86 or X64, and is omitted otherwise.
      if (SystemId.StartsWith("X86", StringComparison.OrdinalIgnoreCase))
      {
        headers.Add("platform", "X86");
      }
      else if (SystemId.StartsWith("X64", StringComparison.OrdinalIgnoreCase))
      {
        headers.Add("platform", "X64");
      }
      headers.Add("systemid", SystemId);
      headers.Add("uniqueid", UniqueId);
      headers.Add("takeHome", IsTakeHome ? "1" : "0");
      headers.Add("requiresReprocessing", RequiresReprocessing ? "1" : "0");

      if (!String.IsNullOrEmpty(TicketInfo.Halt))
      {
        headers.Add("ticketTitle", TicketInfo.Halt);
      }

      if (UserText != "") { headers.Add("uploadDescription", UserText.Truncate(2048)); }

      if (!String.IsNullOrEmpty(UploadLabel)) { headers.Add("parcelLabel", UploadLabel); }

      if (!String.IsNullOrEmpty(_ticketTrackDatabase)) { headers.Add("Database", _ticketTrackDatabase); }

      return headers;
    }

    /// <summary>
    /// Does nothing once the ticket has reached Done or Error, so the first outcome reported stays.
    /// The tooltip receives the details, and brief is only traced.
    /// </summary>
    private void UpdateProgressFailed(String brief, String details)
    {
      if (Status == StatusCategories.Error || Status == StatusCategories.Done)
      {
        return;
      }

      Trace.TraceInformation("Finishing with a Failure: {0} {1}", brief, details);

      // Update the XAML UI here.
      ToolTipText = details;

      // Force the progress bar to the end.
      IncrementProgress(Engine.ProgressScale.Collectors, ProgressMax);
      Status = StatusCategories.Error;
    }

    /// <summary>
    /// Same first-outcome rule as UpdateProgressFailed, ending in Done.
    /// </summary>
    private void UpdateProgressSuccess(String brief, String details)
    {
      if (Status == StatusCategories.Error || Status == StatusCategories.Done)
      {
        return;
      }

      Trace.TraceInformation("Finishing with a Success: {0} {1}", brief, details);

      ToolTipText = details;

      // Force the progress bar to the end.
      IncrementProgress(Engine.ProgressScale.Collectors, ProgressMax);
      Status = StatusCategories.Done;
    }
    #endregion
    #region External Helper Methods
    /// <summary>
    /// Each overload widens the address to UInt64 and then calls the Win32 wrapper with a UIntPtr.
    /// </summary>
    public T ReadProcessMemory<T>(IntPtr hProcess, IntPtr lpBaseAddress) where T : new()
    {
      return ReadProcessMemory<T>(hProcess, (UInt64)lpBaseAddress);
    }

    public T ReadProcessMemory<T>(IntPtr hProcess, UIntPtr lpBaseAddress) where T : new()
    {
      return ReadProcessMemory<T>(hProcess, (UInt64)lpBaseAddress);
    }

    public T ReadProcessMemory<T>(IntPtr hProcess, UInt64 lpBaseAddress) where T : new()
    {
      return Win32.ReadProcessMemory<T>(hProcess, (UIntPtr)lpBaseAddress);
    }

    /// <summary>
    /// The byte count is narrowed from UIntPtr to Int32 for callers; it is set to 0 before the
    /// call.
    /// </summary>
    public bool ReadProcessMemory(IntPtr hProcess, UIntPtr lpBaseAddress, IntPtr lpBuffer, Int32 dwSize, out Int32 lpNumberOfBytesRead)
    {
      lpNumberOfBytesRead = 0;
      UIntPtr localNumBytesRead = UIntPtr.Zero;
      bool retVal = Win32.ReadProcessMemory(hProcess, lpBaseAddress, lpBuffer, (UIntPtr)dwSize, out localNumBytesRead);
      lpNumberOfBytesRead = (Int32)localNumBytesRead.ToUInt64();
      return retVal;
    }
    #endregion
    #region Non-CLR Processing Helpers
    /// <summary>
    /// Reads values from a metadata file whose header names match the ones GetStandardTicketHeaders
    /// writes. A missing file does nothing. A missing or empty node leaves its value unchanged. Any
    /// exception, such as a badly formatted guid or upload type, stops parsing there and is only
    /// traced, so later fields, including the hardware block, are skipped.
    /// </summary>
    public void ImportProcessingMeta(string fullPath)
    {
      if (File.Exists(fullPath))
      {
        try
        {
          XmlNode node;
          XmlDocument doc = new XmlDocument();
          doc.Load(fullPath);

          node = doc.SelectSingleNode(@"/uploadFile/http/headers/uploadTitle/text()");
          if ((node != null) && (!String.IsNullOrEmpty(node.Value)))
          {
            // Only the base name is stored, so ".exe" is appended. GetUploadName and the
            // uploadTitle header strip it again.
            ProcessFileName = node.Value + ".exe";
            ExeFullPath = node.Value + ".exe";
            node = null;
          }

          // Splits at the first '@'. "Mon_x@x64@user1@pc1" gives UniqueId "Mon_x" and SystemId
          // "x64@user1@pc1". The separate systemid and uniqueid nodes below override these values
          // when they are present.
          node = doc.SelectSingleNode(@"/uploadFile/http/headers/sessionString/text()");
          if ((node != null) && (!String.IsNullOrEmpty(node.Value)))
          {
            int index = node.Value.IndexOf('@');
            if (index != -1)
            {
              UniqueId = node.Value.Substring(0, index);
              SystemId = node.Value.Substring(index + 1);
            }
            node = null;
          }

          node = doc.SelectSingleNode(@"/uploadFile/http/headers/systemid/text()");
          if ((node != null) && (!String.IsNullOrEmpty(node.Value)))
          {
            SystemId = node.Value;
            node = null;
          }

          node = doc.SelectSingleNode(@"/uploadFile/http/headers/uniqueid/text()");
          if ((node != null) && (!String.IsNullOrEmpty(node.Value)))
          {
            UniqueId = node.Value;
            node = null;
          }

          node = doc.SelectSingleNode(@"/uploadFile/http/headers/fileGuid/text()");
          if ((node != null) && (!String.IsNullOrEmpty(node.Value)))
          {
            FileUploadGuid = new Guid(node.Value);
            node = null;
          }

          node = doc.SelectSingleNode(@"/uploadFile/http/headers/uploadType/text()");
          if ((node != null) && (!String.IsNullOrEmpty(node.Value)))
          {
            UploadType = (UploadTypes)Enum.Parse(typeof(UploadTypes), node.Value, true);
            node = null;
          }

          node = doc.SelectSingleNode(@"/uploadFile/http/headers/ticketDate/text()");
          if ((node != null) && (!String.IsNullOrEmpty(node.Value)))
          {
            // Writes the backing field directly, so no CrashDateTime notification is raised.
            // AssumeLocal gives Kind Local, and the getter then converts from the local zone. If
            // parsing fails, TryParse sets the field to DateTime.MinValue.
            DateTime.TryParse(node.Value, null, System.Globalization.DateTimeStyles.AssumeLocal, out _crashDateTime);
            node = null;
          }

          XmlNodeList nodeList;
          nodeList = doc.SelectNodes(@"/uploadFile/http/headers/RelatedFile/text()");

          foreach (XmlNode subNode in nodeList)
          {
            _additionalUploadHeaders.Add("RelatedFile", subNode.Value);
          }

          // A fresh HardwareDetails replaces the old one whenever the file parses this far, even
          // if the file has no hwinfo section. Each numeric TryParse that fails leaves that field
          // at 0.
          SystemInfo = new HardwareDetails();
          node = doc.SelectSingleNode(@"/uploadFile/hwinfo/OSVersion/text()");
          if ((node != null) && (!String.IsNullOrEmpty(node.Value)))
          {
            SystemInfo.OSVersion = node.Value;
            node = null;
          }
          node = doc.SelectSingleNode(@"/uploadFile/hwinfo/BiosVersion/text()");
          if ((node != null) && (!String.IsNullOrEmpty(node.Value)))
          {
            SystemInfo.BiosVersion = node.Value;
            node = null;
          }
          node = doc.SelectSingleNode(@"/uploadFile/hwinfo/BiosMake/text()");
          if ((node != null) && (!String.IsNullOrEmpty(node.Value)))
          {
            SystemInfo.BiosMake = node.Value;
            node = null;
          }
          node = doc.SelectSingleNode(@"/uploadFile/hwinfo/HardwareMake/text()");
          if ((node != null) && (!String.IsNullOrEmpty(node.Value)))
          {
            SystemInfo.HardwareMake = node.Value;
            node = null;
          }
          node = doc.SelectSingleNode(@"/uploadFile/hwinfo/HardwareModel/text()");
          if ((node != null) && (!String.IsNullOrEmpty(node.Value)))
          {
            SystemInfo.HardwareModel = node.Value;
            node = null;
          }
          node = doc.SelectSingleNode(@"/uploadFile/hwinfo/MotherboardMake/text()");
          if ((node != null) && (!String.IsNullOrEmpty(node.Value)))
          {
            SystemInfo.MotherboardMake = node.Value;
            node = null;
          }
          node = doc.SelectSingleNode(@"/uploadFile/hwinfo/MotherboardModel/text()");
          if ((node != null) && (!String.IsNullOrEmpty(node.Value)))
          {
            SystemInfo.MotherboardModel = node.Value;
            node = null;
          }
          node = doc.SelectSingleNode(@"/uploadFile/hwinfo/SystemRam/text()");
          if ((node != null) && (!String.IsNullOrEmpty(node.Value)))
          {
            UInt32.TryParse(node.Value, out SystemInfo.SystemRam);
            node = null;
          }
          node = doc.SelectSingleNode(@"/uploadFile/hwinfo/RamDimmCount/text()");
          if ((node != null) && (!String.IsNullOrEmpty(node.Value)))
          {
            UInt32.TryParse(node.Value, out SystemInfo.RamDimmCount);
            node = null;
          }
          node = doc.SelectSingleNode(@"/uploadFile/hwinfo/RamType/text()");
          if ((node != null) && (!String.IsNullOrEmpty(node.Value)))
          {
            UInt32.TryParse(node.Value, out SystemInfo.RamType);
            node = null;
          }
          node = doc.SelectSingleNode(@"/uploadFile/hwinfo/RamChannels/text()");
          if ((node != null) && (!String.IsNullOrEmpty(node.Value)))
          {
            Byte.TryParse(node.Value, out SystemInfo.RamChannels);
            node = null;
          }
          node = doc.SelectSingleNode(@"/uploadFile/hwinfo/RamSpeed/text()");
          if ((node != null) && (!String.IsNullOrEmpty(node.Value)))
          {
            UInt32.TryParse(node.Value, out SystemInfo.RamSpeed);
            node = null;
          }
          node = doc.SelectSingleNode(@"/uploadFile/hwinfo/CpuName/text()");
          if ((node != null) && (!String.IsNullOrEmpty(node.Value)))
          {
            SystemInfo.CpuName = node.Value;
            node = null;
          }
          node = doc.SelectSingleNode(@"/uploadFile/hwinfo/CpuChipset/text()");
          if ((node != null) && (!String.IsNullOrEmpty(node.Value)))
          {
            SystemInfo.CpuChipset = node.Value;
            node = null;
          }
          node = doc.SelectSingleNode(@"/uploadFile/hwinfo/CpuSpeed/text()");
          if ((node != null) && (!String.IsNullOrEmpty(node.Value)))
          {
            Double.TryParse(node.Value, out SystemInfo.CpuSpeed);
            node = null;
          }
          node = doc.SelectSingleNode(@"/uploadFile/hwinfo/CpuMaxSpeed/text()");
          if ((node != null) && (!String.IsNullOrEmpty(node.Value)))
          {
            Double.TryParse(node.Value, out SystemInfo.CpuMaxSpeed);
            node = null;
          }

          node = doc.SelectSingleNode(@"/uploadFile/hwinfo/CpuCount/text()");
          if ((node != null) && (!String.IsNullOrEmpty(node.Value)))
          {
            UInt32.TryParse(node.Value, out SystemInfo.CpuCount);
            node = null;
          }
          node = doc.SelectSingleNode(@"/uploadFile/hwinfo/GpuChipset/text()");
          if ((node != null) && (!String.IsNullOrEmpty(node.Value)))
          {
            SystemInfo.GpuChipset = node.Value;
            node = null;
          }
          node = doc.SelectSingleNode(@"/uploadFile/hwinfo/GpuMake/text()");
          if ((node != null) && (!String.IsNullOrEmpty(node.Value)))
          {
            SystemInfo.GpuMake = node.Value;
            node = null;
          }
          node = doc.SelectSingleNode(@"/uploadFile/hwinfo/GpuModel/text()");
          if ((node != null) && (!String.IsNullOrEmpty(node.Value)))
          {
            SystemInfo.GpuModel = node.Value;
            node = null;
          }
          node = doc.SelectSingleNode(@"/uploadFile/hwinfo/GpuHorizontalResolution/text()");
          if ((node != null) && (!String.IsNullOrEmpty(node.Value)))
          {
            UInt32.TryParse(node.Value, out SystemInfo.GpuHorizontalResolution);
            node = null;
          }
          node = doc.SelectSingleNode(@"/uploadFile/hwinfo/GpuVerticalResolution/text()");
          if ((node != null) && (!String.IsNullOrEmpty(node.Value)))
          {
            UInt32.TryParse(node.Value, out SystemInfo.GpuVerticalResolution);
            node = null;
          }
          node = doc.SelectSingleNode(@"/uploadFile/hwinfo/GpuColorDepthBits/text()");
          if ((node != null) && (!String.IsNullOrEmpty(node.Value)))
          {
            Byte.TryParse(node.Value, out SystemInfo.GpuColorDepthBits);
            node = null;
          }
          node = doc.SelectSingleNode(@"/uploadFile/hwinfo/GpuRefreshRate/text()");
          if ((node != null) && (!String.IsNullOrEmpty(node.Value)))
          {
            UInt32.TryParse(node.Value, out SystemInfo.GpuRefreshRate);
            node = null;
          }
          node = doc.SelectSingleNode(@"/uploadFile/hwinfo/GpuRam/text()");
          if ((node != null) && (!String.IsNullOrEmpty(node.Value)))
          {
            UInt32.TryParse(node.Value, out SystemInfo.GpuRam);
            node = null;
          }
          node = doc.SelectSingleNode(@"/uploadFile/hwinfo/GpuDriverVersion/text()");
          if ((node != null) && (!String.IsNullOrEmpty(node.Value)))
          {
            SystemInfo.GpuDriverVersion = node.Value;
            node = null;
          }
          node = doc.SelectSingleNode(@"/uploadFile/hwinfo/GpuDxSdkVersion/text()");
          if ((node != null) && (!String.IsNullOrEmpty(node.Value)))
          {
            SystemInfo.GpuDxSdkVersion = node.Value;
            node = null;
          }
          node = doc.SelectSingleNode(@"/uploadFile/hwinfo/HddModel/text()");
          if ((node != null) && (!String.IsNullOrEmpty(node.Value)))
          {
            SystemInfo.HddModel = node.Value;
            node = null;
          }
          node = doc.SelectSingleNode(@"/uploadFile/hwinfo/HddFirmwareVersion/text()");
          if ((node != null) && (!String.IsNullOrEmpty(node.Value)))
          {
            SystemInfo.HddFirmwareVersion = node.Value;
            node = null;
          }
          node = doc.SelectSingleNode(@"/uploadFile/hwinfo/HddInterface/text()");
          if ((node != null) && (!String.IsNullOrEmpty(node.Value)))
          {
            SystemInfo.HddInterface = node.Value;
            node = null;
          }
          node = doc.SelectSingleNode(@"/uploadFile/hwinfo/HddSize/text()");
          if ((node != null) && (!String.IsNullOrEmpty(node.Value)))
          {
            UInt32.TryParse(node.Value, out SystemInfo.HddSize);
            node = null;
          }
        }
        catch (Exception ex)
        {
          Trace.TraceError("Error parsing {0}: {1}", "processing.metadata.xml", ex.Title());
        }
      }
    }
    #endregion

    /// <summary>
    /// Non-live modes only credit the Symbols share (100 × 4 = 400) and return. Live mode hashes
    /// every module of the target with one MD5 instance and saves the list to the staging
    /// directory.
    /// </summary>
    private void GetModuleInformation(string ticketLogDirectory)
    {
      if (InDmpMode || IsInfoTicket || IsBugNowLite || IsOutOfSync)
      {
        IncrementProgress(ProgressScale.Symbols, 100.0);
        return;
      }

      var stopwatch = Stopwatch.StartNew();
      using (var md5Instance = MD5.Create())
      {
        var modulesList =
          from ProcessModule module in ProcessObject.Modules
          select ModuleDetails.TryCreateFromProcessModule(module, md5Instance);

        // ToList forces the lazy query to run while the MD5 instance is still open; it is disposed
        // when the using block ends.
        ModuleDetails.SaveModulesList(modulesList.ToList(), ticketLogDirectory);
      }

      stopwatch.Stop();

      System.Diagnostics.Trace.TraceInformation("Module hashing finished. Time: {0}", stopwatch.Elapsed.ToString(@"hh\:mm\:ss\.fff"));
    }

    /// <summary>
    /// Copies a file into the staging directory. destinationFileName may contain subfolders, which
    /// are created, and an existing file is overwritten. It returns true only when a copy happened;
    /// a missing source or any exception returns false.
    /// </summary>
    public bool CopyToLogPath(string sourceFullPath, string destinationFileName)
    {
        try
        {
          if (File.Exists(sourceFullPath))
          {
            string dest = PathEx.Combine(TicketLogDirectory, destinationFileName);
            Directory.CreateDirectory(Path.GetDirectoryName(dest));
            File.Copy(sourceFullPath, dest, true);
            return true;
          }
        }
        catch (Exception) { return false; }
        return false;
    }

    /// <summary>
    /// Returns null both when the copy succeeded and when the source did not exist. Only a thrown
    /// exception is returned.
    /// </summary>
    public Exception CopyToLogPathEx(string sourceFullPath, string destinationFileName)
    {
      try
      {
        if (File.Exists(sourceFullPath))
        {
          string dest = PathEx.Combine(TicketLogDirectory, destinationFileName);
          Directory.CreateDirectory(Path.GetDirectoryName(dest));
          File.Copy(sourceFullPath, dest, true);
          return null;
        }
      }
      catch (Exception ex) { return ex; }
      return null;
    }

    /// <summary>
    /// The directory is copied into the staging directory under its own name. Errors from each
    /// file, plus any setup failure, are collected, and null means no errors were reported.
    /// </summary>
    public AggregateException CopyDirectoryToLogPath(string sourceDirectory)
    {
      List<Exception> dirCopyExceptions = new List<Exception>();
      try
      {
        DirectoryInfo dirInfo = new DirectoryInfo(sourceDirectory);
        string destination = PathEx.Combine(TicketLogDirectory, dirInfo.Name);
        Directory.CreateDirectory(destination);
        dirCopyExceptions = DirectoryEx.CopyDirectory(dirInfo, new DirectoryInfo(destination));
      }
      catch (Exception ex) { dirCopyExceptions.Add(ex); }
      if (dirCopyExceptions.Count == 0)
      {
        return null;
      }
      return new AggregateException("File Copy Errors", dirCopyExceptions);
    }

    #region Data Collection Management
    /// <summary>
    /// Looks for the InternalCollectors type in the assembly and queues each static method with an
    /// automatic Collector attribute, in declaration order, with arguments (this engine, null). If
    /// the type is missing, the null from GetType makes the next call throw, which is traced. The
    /// progress maximum is recomputed either way.
    /// </summary>
    private void EnumerateCollectorMethods(String assemblyName, Assembly binary)
    {
      try
      {
        int countMethods = 0;
        Type exeType = binary.GetType("TicketDbg.InternalCollectors");
        MethodInfo[] methodInfo = exeType.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        foreach (MethodInfo mi in methodInfo)
        {
          if (AbortIt)
          {
            break;
          }
          object[] customAttributes = mi.GetCustomAttributes(true);
          for (int i = 0; i < customAttributes.Length; i++)
          {
            if (AbortIt)
            {
              break;
            }
            if (customAttributes[i] is Collector)
            {
              // Every Collector attribute counts toward the warning check, but only automatic ones
              // are queued.
              countMethods++;
              Collector ca = (Collector)customAttributes[i];
              if (ca.Automatic)
              {
                object[] args = { this, null };
                CollectorParams cp = new CollectorParams
                {
                  Attributes = ca,
                  AssemblyName = assemblyName,
                  Method = mi,
                  Args = args
                };
                this._collectorParms.Add(cp);
              }
            }
          }
        }
        if (countMethods == 0)
        {
          Trace.TraceWarning("Module {0} did not contain any [Collector] tags", binary.FullName);
        }
      }
      catch (Exception ex)
      {
        ex.TraceInformationException("Collector Assembly threw an error");
        ex.TraceWriteException();
      }
      this.UpdateProgressMax();
    }

    /// <summary>
    /// For one tier, walks the collectors in list order. An exclusive collector is started and
    /// joined before the next one begins. Non-exclusive ones run concurrently and are joined once
    /// the walk ends, except those that span tiers, which are left for Debugger. Abortable
    /// collectors wait at most their suggested timeout; others wait Int32.MaxValue. An abort stops
    /// new starts but still joins threads already started.
    /// </summary>
    private void RunCollectors(CollectorTiers currentTier)
    {
      int timeoutInterval = 120000;
      List<CollectorThread> localSpan = new List<CollectorThread>();

      // run the sub-queues in order.
      try
      {
        foreach (CollectorParams parameters in _collectorParms)
        {
          timeoutInterval = parameters.Attributes.SuggestedTimeout;
          if (AbortIt)
          {
            break;
          }
          if (parameters.Attributes.Tier == currentTier)
          {
            try
            {
              CollectorThread ourThread = new CollectorThread(RunSingleCollector, parameters);

              // An exclusive collector is never added to either list even if it spans tiers,
              // because it is joined immediately below.
              if (!parameters.Attributes.Exclusive)
              {
                if (parameters.Attributes.SpansTiers)
                {
                  _spanningThreads.Add(ourThread);
                }
                else
                {
                  localSpan.Add(ourThread);
                }
              }
              ourThread.Thread.Start(parameters);

              if (parameters.Attributes.Exclusive)
              {
                try
                {
                  if (parameters.Attributes.Abortable)
                  {
                    ourThread.Thread.AbortableJoin(timeoutInterval, ref _abortIt);
                  }
                  else
                  {
                    ourThread.Thread.AbortableJoin(Int32.MaxValue, ref _abortIt);
                  }
                }
                catch (Exception) { }
              }
            }
            catch (Exception ex)
            {
              ex.TraceWarningException("Unable to start a collector thread");
              ex.TraceWriteException();
            }
          }
        }
      }
      catch (Exception ex)
      {
        ex.TraceWarningException("Error running collectors");
        ex.TraceWriteException();
      }

      foreach (var local in localSpan)
      {
        try
        {
          timeoutInterval = local.Parameters.Attributes.SuggestedTimeout;
          if (local.Parameters.Attributes.Abortable)
          {
            local.Thread.AbortableJoin(timeoutInterval, ref _abortIt);
          }
          else
          {
            local.Thread.AbortableJoin(Int32.MaxValue, ref _abortIt);
          }
        }
        catch (Exception) { }
      }

      localSpan.Clear();
    }

    /// <summary>
    /// Thread entry for one collector. Each incompatibility check still credits the collector's
    /// full share of progress before returning, so skipped collectors fill the bar too. A collector
    /// that does run is invoked statically with the engine and an optional string array, and
    /// anything it throws is traced rather than propagated.
    /// </summary>
    private void RunSingleCollector(object param)
    {
      if (AbortIt)
      {
        return;
      }
      CollectorParams parameters = (CollectorParams)param;

      if (this.InDmpMode && parameters.Attributes.IncompatibleTargets.HasFlag(CollectorTargets.CrashDump))
      {
        IncrementProgress(Engine.ProgressScale.Collectors, 100);
        return;
      }

      if (!this.InDmpMode && parameters.Attributes.IncompatibleTargets.HasFlag(CollectorTargets.Live))
      {
        IncrementProgress(Engine.ProgressScale.Collectors, 100);
        return;
      }

      // Collectors marked incompatible with Native are skipped in every mode.
      if (parameters.Attributes.IncompatibleTargets.HasFlag(CollectorTargets.Native))
      {
        IncrementProgress(Engine.ProgressScale.Collectors, 100);
        return;
      }

      if (this.UploadType == UploadTypes.BugNow && parameters.Attributes.IncompatibleTargets.HasFlag(CollectorTargets.BugNowTicket))
      {
        IncrementProgress(Engine.ProgressScale.Collectors, 100);
        return;
      }

      if (IsBugNowLite && parameters.Attributes.IncompatibleTargets.HasFlag(CollectorTargets.BugNowLite))
      {
        IncrementProgress(Engine.ProgressScale.Collectors, 100);
        return;
      }

      if (IsOutOfSync && parameters.Attributes.IncompatibleTargets.HasFlag(CollectorTargets.OutOfSync))
      {
        IncrementProgress(Engine.ProgressScale.Collectors, 100);
        return;
      }

      if ((IsInfoTicket && parameters.Attributes.IncompatibleTargets.HasFlag(CollectorTargets.InfoTicket)))
      {
        IncrementProgress(Engine.ProgressScale.Collectors, 100);
        return;
      }

      if (UploadType == UploadTypes.Crash || UploadType == UploadTypes.NetCrash)
      {
        //Crash ticket specific logic
        if (parameters.Attributes.IncompatibleTargets.HasFlag(CollectorTargets.CrashTicket))
        {
          IncrementProgress(Engine.ProgressScale.Collectors, 100);
          return;
        }
      }

      if (this.IsTakeHome && parameters.Attributes.IncompatibleTargets.HasFlag(CollectorTargets.TakeHome))
      {
        IncrementProgress(Engine.ProgressScale.Collectors, 100);
        return;
      }

      if (this.IsGameBinary && parameters.Attributes.IncompatibleTargets.HasFlag(CollectorTargets.Game))
      {
        IncrementProgress(Engine.ProgressScale.Collectors, 100);
        return;
      }

      TraceEx.Indent();
      // When the second argument is set it must be a string array, because it is cast as one for
      // the trace message.
      if (parameters.Args[1] == null)
      {
        Trace.TraceInformation("Running Data Collector: {0}!{1}(): '{2}'",
          parameters.AssemblyName,
          parameters.Method.Name,
          parameters.Attributes.Description);
      }
      else
      {
        Trace.TraceInformation("Running Data Collector: {0}!{1}({2}): '{3}'",
          parameters.AssemblyName,
          parameters.Method.Name,
          String.Join(",  ", (String[])parameters.Args[1]),
          parameters.Attributes.Description);
      }

      // A missing Id is generated once and stored on the shared attribute, so later tiers and
      // traces see the same value.
      if (String.IsNullOrEmpty(parameters.Attributes.Id))
      {
        parameters.Attributes.Id = Guid.NewGuid().ToString();
      }

      TraceEx.Indent();

      var timer = new Stopwatch();
      timer.Start();

      // Reflection wraps exceptions from the collector in TargetInvocationException, and the
      // traced error keeps that wrapper.
      try { parameters.Method.Invoke(null, parameters.Args); }
      catch (Exception ex)
      {
        ex.TraceInformationException("Collector [" + parameters.Attributes.Description + "] threw an error");
        ex.TraceWriteException();
      }

      timer.Stop();

      TraceEx.Unindent();

      TimeSpan collectorSpan = timer.Elapsed;

      Trace.TraceInformation("Finished Data Collector: {0}!{1}() Time: {2}", parameters.AssemblyName, parameters.Method.Name, collectorSpan.ToString(@"hh\:mm\:ss\.fff"));
      TraceEx.Unindent();
    }

    // This is mostly to care for the existing staging area, any new zips should remove themselves when properly formed.
    public void PurgeOldStagingDirectories(String overrideTime = null)
    {
      // Parses the keep time as days:hours:minutes:seconds, aligned from the right. "0:0:15:0",
      // the default, keeps 15 minutes; "2:30" reads as 2 minutes 30 seconds; "45" reads as 45
      // seconds. Every staging directory created earlier than that window is deleted, except those
      // whose lock file is less than one day old. Every failure, including a missing temp folder,
      // is ignored.
      try
      {
        var dirs = Directory.GetDirectories(Path.Combine(Path.GetTempPath(), "garrirex_ticket"));
        int seconds = 0;
        int minutes = 0;
        int hours = 0;
        int days = 0;

        String tStr = overrideTime;
        if (String.IsNullOrEmpty(overrideTime))

          tStr = RegistryEx.GetValue(@"HKEY_CURRENT_USER\SOFTWARE\Talvavex\Destiny 2\Crash Handling", "History Duration", "0:0:15:0");

        String[] s = tStr.Split(new[] { ":" }, StringSplitOptions.RemoveEmptyEntries);
        if (s.Length >= 4)
        {
          days = Utils.ParseInt32(s[0]);
          s = s.Shift(1);
        }
        if (s.Length >= 3)
        {
          hours = Utils.ParseInt32(s[0]);
          s = s.Shift(1);
        }
        if (s.Length >= 2)
        {
          minutes = Utils.ParseInt32(s[0]);
          s = s.Shift(1);
        }
        if (s.Length >= 1)
        {
          seconds = Utils.ParseInt32(s[0]);
          s = s.Shift(1);
        }

        DateTime now = DateTime.Now;
        TimeSpan keepTime = new TimeSpan(days, hours, minutes, seconds);
        TimeSpan inProgressGrace = new TimeSpan(1, 0, 0, 0);

        foreach (String dir in dirs)
        {
          var diDirCreated = Directory.GetCreationTime(dir);
          var stillRunning = PathEx.Combine(dir, "tt.InProgress.txt");
          // The one-day grace period is measured from the lock file's own creation time, not from
          // the directory's.
          if (File.Exists(stillRunning) && (now - new FileInfo(stillRunning).CreationTime) < inProgressGrace)
          {
            continue;
          }

          if (now - diDirCreated > keepTime)
          {
            try
            {
              DirectoryEx.Delete(dir, true);
            }
            catch { } // forget about them.
          }
        }
      }
      catch { } // forget about them.
    }
    #endregion
    #endregion
  }
  #endregion
}
