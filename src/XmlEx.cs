/*
 * Reads the inner text of the first element with a given tag name anywhere in a document,
 * returning the supplied default when none exists. The numeric overloads also return the default
 * when the text does not parse, such as "abc", or "-5" for the uint version.
 */
using System.Xml;

namespace TicketDbg
{
  static class XmlEx
  {
    public static string GetValue(this XmlDocument document, string nodeName, string defaultValue)
    {
      var nodeSet = document.GetElementsByTagName(nodeName);
      if (0 == nodeSet.Count)
      {
        return defaultValue;
      }
      return nodeSet[0].InnerText;
    }

    public static int GetValue(this XmlDocument document, string nodeName, int defaultValue)
    {
      var nodeSet = document.GetElementsByTagName(nodeName);
      if (0 == nodeSet.Count)
      {
        return defaultValue;
      }
      string valueSt = nodeSet[0].InnerText;
      int value = defaultValue;
      // TryParse sets value to 0 on failure, hence the reset to the default.
      if (!int.TryParse(valueSt, out value))
      {
        value = defaultValue;
      }
      return value;
    }

    public static uint GetValue(this XmlDocument document, string nodeName, uint defaultValue)
    {
      var nodeSet = document.GetElementsByTagName(nodeName);
      if (0 == nodeSet.Count)
      {
        return defaultValue;
      }
      string valueSt = nodeSet[0].InnerText;
      uint value = defaultValue;
      if (!uint.TryParse(valueSt, out value))
      {
        value = defaultValue;
      }
      return value;
    }
  }
}
