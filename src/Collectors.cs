using System;
using System.IO;
using System.Management;
using System.Security;
using Microsoft.Win32;
using miniTicketDbg;

namespace TicketDbg
{
    /// <summary>
    /// Marks events as being event sources. Single usage.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    class DataCollector : Attribute
    {
        public DataCollector()
        {
        }
    }

    /// <summary>
    /// Marks an event handler
    /// Contains information about a handler, like whether to start the collection automatically, whether it can be aborted, etc.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    class Collector : Attribute
    {
        /// <summary>
        /// Gets the ID used to reference this handler in scripts.
        /// </summary>
        public string Id;
        public string Description;
        /// <summary>
        /// Whether a collector is exclusive, implying that it must be executed serially; other collectors won't run in parallel with it.
        /// </summary>
        public bool Exclusive;
        /// <summary>
        /// Lists targets which this collector is NOT compatible with.
        /// </summary>
        public CollectorTargets IncompatibleTargets;

        /// <summary>
        /// Unless the attribute sets them by name, a collector is General tier, abortable,
        /// automatic and does not span tiers, with a suggested timeout of 120 * 1000 = 120000.
        /// </summary>
        public CollectorTiers Tier = CollectorTiers.General;
        public bool Abortable = true;
        public int SuggestedTimeout = 120 * 1000;
        public bool SpansTiers = false;
        public bool Automatic = true;

        /// <summary>
        /// Description is the only positional argument; every other setting is given as a named
        /// property where the attribute is applied.
        /// </summary>
        public Collector(string description)
        {
            Description = description;
        }
    }

    /// <summary>
    /// The collectors of this tool; Engine runs each [Collector] method with (Engine engine, string[] args).
    /// </summary>
    [DataCollector]
    static class InternalCollectors
    {
        [Collector("Gather hardware details", Tier = CollectorTiers.General)]
        static void GatherHardwareDetails(Engine engine, string[] args)
        {
            // The game's processing.metadata.xml, when there is one, already brought its hwinfo
            if (engine.SystemInfo == null)
            {
                var details = new HardwareDetails();
                details.Gather(engine.TicketLogDirectory);
                engine.SystemInfo = details;
            }
        }

        /// <summary>
        /// Live targets are excluded through IncompatibleTargets; every other target runs this
        /// copy.
        /// </summary>
        [Collector("Copy the crash dump", IncompatibleTargets = CollectorTargets.Live)]
        static void CopyCrashDump(Engine engine, string[] args)
        {
            // The dump keeps its own file name under the ticket log path.
            engine.CopyToLogPath(engine.CrashDumpFullPath, Path.GetFileName(engine.CrashDumpFullPath));
        }
    }
}
