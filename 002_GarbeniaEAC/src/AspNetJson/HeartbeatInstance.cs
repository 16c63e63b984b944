/*
 * Bundles one heartbeat thread with its stop event and target address; the manager passes it to
 * the thread as the start argument.
 */
using System.Threading;

namespace Garbenia.EAC.MobileCredential.Controllers
{
    internal class HeartbeatInstance
    {
        public HeartbeatInstance(Thread thread, AutoResetEvent stop, HeartbeatUrl url)
        {
            Url = url;
            HeartbeatThread = thread;
            Stop = stop;
        }

        public HeartbeatUrl Url { get; set; }
        public Thread HeartbeatThread { get; set; }
        public AutoResetEvent Stop { get; set; }
    }
}
