using System.Diagnostics;
using System.Threading;

namespace TicketDbg
{
  static class ThreadEx
  {
    /// <summary>Wait for a thread to finish, aborting if necessary</summary>
    /// <param name="thread"></param>
    /// <param name="timeout">Milliseconds to attempt to join before aborting thread</param>
    /// <param name="abortFlag">Outside abort request (e.g. user initiated)</param>
    /// <returns>True if join completed Successfully (no abort)</returns>
    public static bool AbortableJoin(this Thread thread, int timeout, ref bool abortFlag)
    {
      int increment = 50;
      int currentTimeout = 0;

      // Volatile.Read makes a flag set by another thread visible. The flag is rechecked at least
      // every 50 ms.
      while (currentTimeout < timeout && !Volatile.Read(ref abortFlag))
      {
        // Attempt to join to thread, with a short timeout, so we can break early of next condition check
        if (thread.Join(increment))
        {
          return true;
        }

        currentTimeout += increment;
      }

      if (Volatile.Read(ref abortFlag))
      {
        Trace.TraceInformation("Thread '{0}' is still running, User Aborting it...", thread.Name);
      }
      else
      {
        Trace.TraceInformation("Thread '{0}' is still running, timeout reached ({1} ms), aborting it...", thread.Name, timeout);
      }

      thread.Abort();

      // Wait for it to finish, such that it can finish writing data it got, if necessary
      thread.Join();

      return false;
    }
  }
}
