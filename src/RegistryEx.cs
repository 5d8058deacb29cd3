using System;
using Microsoft.Win32;

namespace TicketDbg
{
  static class RegistryEx
  {
    /// <summary>A missing key or value, or a failure to read, gives the default</summary>
    public static string GetValue(string key, string name, string defaultValue)
    {
      try
      {
        var value = Registry.GetValue(key, name, null);
        return value == null ? defaultValue : value.ToString();
      }
      catch (Exception)
      {
        return defaultValue;
      }
    }

    /// <summary>A DWORD is true when not 0, a string when "true" or "1"</summary>
    public static bool GetValue(string key, string name, bool defaultValue)
    {
      try
      {
        var value = Registry.GetValue(key, name, null);
        if (value is int)
        {
          return (int)value != 0;
        }
        if (value is string)
        {
          return ((string)value).Equals("true", StringComparison.OrdinalIgnoreCase) || (string)value == "1";
        }
      }
      catch (Exception) { }
      return defaultValue;
    }
  }
}
