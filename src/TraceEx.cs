/*
 * Keeps a per-thread indent counter alongside the Trace indent and formats exceptions into trace
 * output. The three level-specific extensions report only the innermost exception's title after a
 * formatted message, while TraceWriteException writes the whole chain with stack traces.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Threading;
using CustomExtensions;

namespace TicketDbg
{
  static class TraceEx
  {
    /// <summary>
    /// Each thread sees its own count starting at 0, separate from Trace's own indent level.
    /// </summary>
    private static ThreadLocal<int> _indentLevel = new ThreadLocal<int>();

    public static int TraceIndentLevel
    {
      get { return _indentLevel.Value; }
    }

    public static void Indent()
    {
      _indentLevel.Value += 1;
      Trace.Indent();
    }

    public static void Unindent()
    {
      _indentLevel.Value -= 1;
      if (_indentLevel.Value < 0)
      {
        _indentLevel.Value = 0; //never allow negative indent levels
      }
      Trace.Unindent();
    }

    /// <summary>
    /// Each step inserts at position 0, so walking from outer to inner leaves the innermost
    /// exception first and the message above all; e.g. outer A wrapping B gives message, B title, B
    /// stack, A title, A stack, followed by whatever output already held.
    /// </summary>
    public static void FormatError(Exception error, ref StringBuilder output, string message)
    {
      for (; error != null; error = error.InnerException)
      {
        output.Insert(0, error.StackTrace + "\r\n");
        output.Insert(0, error.Title() + "\r\n");
      }

      if (!String.IsNullOrEmpty(message))
      {
        output.Insert(0, message + "\r\n");
      }
    }

    public static void TraceInformationException(this Exception error, string format, params object[] args)
    {
      // Walks to the innermost exception; error must not be null.
      for (; error.InnerException != null; error = error.InnerException)
      { }

      var sb = new StringBuilder(80);
      // For example format "Loading {0}" with "x.dmp" yields "Loading x.dmp: " followed by the
      // innermost title.
      sb.AppendFormat(format,args);
      sb.AppendFormat(": {0}", error.Title());
      Trace.TraceInformation(sb.ToString());
    }

    public static void TraceWarningException(this Exception error, string format, params object[] args)
    {
      for (; error.InnerException != null; error = error.InnerException)
      { }

      var sb = new StringBuilder(80);
      sb.AppendFormat(format,args);
      sb.AppendFormat(": {0}", error.Title());
      Trace.TraceWarning(sb.ToString());
    }

    public static void TraceErrorException(this Exception error, string format, params object[] args)
    {
      for (; error.InnerException != null; error = error.InnerException)
      { }

      var sb = new StringBuilder(80);
      sb.AppendFormat(format,args);
      sb.AppendFormat(": {0}", error.Title());
      Trace.TraceError(sb.ToString());
    }

    public static void TraceWriteException(this Exception error)
    {
      var output = new StringBuilder(1024);

      try
      {
        // Any failure while formatting or writing is swallowed, so this call does not throw to the
        // caller.
        FormatError(error, ref output, "");
        Trace.Write(output.ToString());
      }
      catch (Exception) { }
    }

  }
}
