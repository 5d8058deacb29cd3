using System;

namespace TicketDbg
{
  class NtStatusException : Exception
  {
    public int NTSTATUS { get; private set; }

    public NtStatusException(int status) : base(String.Format("NTSTATUS 0x{0:X8}", status))
    {
      NTSTATUS = status;
    }
  }
}
