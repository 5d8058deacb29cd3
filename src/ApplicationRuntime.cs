using System;
using System.Runtime.Serialization;
using System.Collections.Generic;

namespace TicketDbg
{
    [DataContract]
    class NameValuePair
    {
        [DataMember]
        public string Name;
        [DataMember]
        public string Value;

        public NameValuePair(string name, string value)
        {
            Name = name.Trim();
            Value = value.Trim();
        }
    }

    static class NameValuePairExtensions
    {
        public static void AddUnique(this List<NameValuePair> pairList, NameValuePair pair, StringComparison comparison = StringComparison.OrdinalIgnoreCase)
        {
            foreach (var x in pairList)
            {
                if (x.Name.Equals(pair.Name, comparison))
                {
                    return;
                }
            }
            pairList.Add(pair);
        }

        public static void AddUnique(this List<NameValuePair> pairList, string name, string value, StringComparison comparison = StringComparison.OrdinalIgnoreCase)
        {
            var pair = new NameValuePair(name, value);
            AddUnique(pairList, pair, comparison);
        }

        public static void Add(this List<NameValuePair> pairList, string name, string value)
        {
            pairList.Add(new NameValuePair(name, value));
        }

        public static bool ContainsKey(this List<NameValuePair> pairList, string key, StringComparison comparison = StringComparison.OrdinalIgnoreCase)
        {
            foreach (var x in pairList)
            {
                if (x.Name.Equals(key, comparison))
                {
                    return true;
                }
            }
            return false;
        }

        public static string GetValue(this List<NameValuePair> pairList, string key, StringComparison comparison = StringComparison.OrdinalIgnoreCase)
        {
            foreach (var x in pairList)
            {
                if (x.Name.Equals(key, comparison))
                {
                    return x.Value;
                }
            }
            return null;
        }

    }
}
