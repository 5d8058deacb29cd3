using System;
using Microsoft.WinDbg;

namespace TicketDbg
{
	internal enum UploadTypes
	{
		Crash,			//doesn't fit other categories
		NetCrash,	//a crash that was caused by a crash in netcode (and will log an external ticket)
		BugNow,		//post a bugnow ticket
		BugLite,    //derived from a buggy critical error
		Info,			//Game has said "hey... tell somebody about this, maybe"
		OutOfSync,  //Triggered remotely, same auto-submission behaviour as a Crash Ticket, but called on the first-stop
	}

	[Flags]
	internal enum ProcessSpecificTicketFlags
	{
		ForceUpload = 1 << 0,
		/// <summary>
		/// NoUI is 4, which leaves the value 2 unassigned; ForceUpload | NoUI is 5.
		/// </summary>
		NoUI = 1 << 2
	}

	internal enum ParcelType
	{
		Unknown,
		Primary,
		Misc,
		CrashDump,
		Comment,	//a pre-formatted comment which is uploaded along with the ticket
		Package,	//A package of all idle debugger symbols for the crash dump
		Film,		//Crash Film
		Core,       //Native Mapped/Ready Run Core  
	}

	internal enum TerminationFlag
	{
		KillProcess,
		ResumeProcess,
	}

	[Flags]
	internal enum CollectorTargets : uint
	{
		//Don't use CollectorTargets.None
		//By default collectors don't collect anything unless they are targeted to it
		None = 0,
		//One or more of the following attach/detach modes can be specified
		Live = 1 << 0,
		CrashDump = 1 << 1,

		//If either attach/detach modes are specified, one or more of the following must be specified
		Native = 1 << 2,
		Managed = 1 << 3,

		//Collectors that are still running post cutoff for a Ticket upload can be configured to limit
		//the category of tickets which can trigger them
		CrashTicket = 1 << 4,
		BugNowTicket = 1 << 5,
		InfoTicket = 1 << 6,
		AppendTicket = 1 << 7,
		BugNowLite = 1 << 8,
		OutOfSync = 1 << 9,

		//Temporary Collector set for collectors like the Xbox 360 client so our Partner can collect their own tickets
		// in the same flow. Allow TT to collect TakeHomes and full crashes.
		TakeHome = 1 << 14,

		/// <summary>
		/// Bits 10 through 13 are unassigned. TakeHome is 16384 and Game is 32768, both within the
		/// uint range.
		/// </summary>
		Game = 1 << 15,
	}

	/// <summary>
	/// Tier values are explicit and spaced apart, so a new tier can take a free number such as 20
	/// without renumbering the others.
	/// </summary>
	internal enum CollectorTiers
	{
		PreAttach = 1,
		PreSymbolLoad = 5,
		Critical = 10,
		General = 15,
		PostTerminate = 25,
		PreUpload = 30,
	}

  // The Win32 copy-progress callback codes
  internal enum CallBackResults : uint
  {
    /// <summary>
    /// These must stay 0 and 1 to match the Win32 progress return codes.
    /// </summary>
    Continue = 0,
    Cancel = 1
  }

  internal enum UploaderResult
  {
    Ok,
    Retry,
    Failed
  }

  
}
