/*
 * Groups the collector attributes, assembly name, reflected method and call arguments for one
 * collector run.
 */
using System.Reflection;

namespace TicketDbg
{
    class CollectorParams
    {
        public Collector Attributes;
        public string AssemblyName;
        public MethodInfo Method;
        public object[] Args;

        public override string ToString()
        {
            // A null Method or Attributes throws here.
            return string.Format("{0}: {1} ({2})", AssemblyName, Method.Name, Attributes.Description);
        }
    }
}
