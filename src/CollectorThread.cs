/*
 * Pairs collector parameters with a thread; the constructor creates the thread but does not start
 * it.
 */
using System.Threading;

namespace TicketDbg
{
    class CollectorThread
    {
        public CollectorParams Parameters;
        public Thread Thread;


        public CollectorThread(ParameterizedThreadStart start, CollectorParams param)
        {
            Thread = new Thread(start);
            Parameters = param;
        }
    }
}
