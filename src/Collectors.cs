using System;
using System.Management;
using System.Security;
using Microsoft.Win32;
using miniTicketDbg;
using TicketDbg.SharedTypes.SolutionResult.Events;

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

        public CollectorTiers Tier = CollectorTiers.General;
        public bool Abortable = true;
        public int SuggestedTimeout = 120 * 1000;
        public bool SpansTiers = false;
        public bool Automatic = true;

        public Collector(string description)
        {
            Description = description;
        }
    }
}
