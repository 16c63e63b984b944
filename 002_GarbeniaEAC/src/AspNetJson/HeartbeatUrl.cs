/*
 * Target address and the pause in seconds between heartbeat GET requests.
 */
namespace Garbenia.EAC.MobileCredential.Controllers
{
    public class HeartbeatUrl
    {
        public HeartbeatUrl()
        {
        }

        public string Url { get; set; }
        public int DelaySeconds { get; set; }
    }
}
