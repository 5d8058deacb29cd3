using System;

namespace TicketDbg
{
  static class RandomEx
  {
    private static readonly Random _random = new Random();

    public static int Next()
    {
      lock (_random)
        return _random.Next();
    }
  }
}
