/*
 * Sends repeated HTTP GET requests to a list of addresses, each on its own thread and at its own
 * interval, until told to stop. Start pairs each address with a new thread and AutoResetEvent and
 * records the pair, and Stop signals every recorded event and waits briefly for each thread. Each
 * thread waits on its event with the interval as the timeout, so a timeout triggers a request and
 * a signal ends the loop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.IO;

namespace Garbenia.EAC.MobileCredential.Controllers
{
    public class AspNetHeartbeatManager
    {
        public AspNetHeartbeatManager(List<HeartbeatUrl> heartbeatUrls)
        {
            HeartbeatUrls = heartbeatUrls;
            HeartbeatInstances = new List<HeartbeatInstance>();
        }

        public List<HeartbeatUrl> HeartbeatUrls { get; private set; }
        private List<HeartbeatInstance> HeartbeatInstances { get; set; }

        public void Start()
        {
            foreach (HeartbeatUrl url in HeartbeatUrls)
            {
                AutoResetEvent stop = new AutoResetEvent(false);
                Thread t = new Thread(InternalStart);
                HeartbeatInstance instance = new HeartbeatInstance(t, stop, url);
                HeartbeatInstances.Add(instance);
                t.Start(instance);
            }
        }

        public void Stop()
        {
            foreach (HeartbeatInstance instance in HeartbeatInstances)
            {
                instance.Stop.Set();
                // Waits at most one second per thread. A thread that is inside a request finishes
                // it, then exits at its next wait, because the event stays set until then.
                instance.HeartbeatThread.Join(1000);
            }
        }

        private void InternalStart(object o)
        {
            HeartbeatInstance instance = o as HeartbeatInstance;
            HeartbeatUrl url = instance.Url;
            // For example, DelaySeconds 60 gives a 60000 ms wait, and 0 sends the requests back to
            // back.
            while (!instance.Stop.WaitOne(url.DelaySeconds * 1000))
            {
                HttpGet(url.Url);
            }
        }

        private string HttpGet(string uri)
        {
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(uri);
                req.Method = "GET";
                using (HttpWebResponse response = (HttpWebResponse)req.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    return reader.ReadToEnd();
                }
            }
            catch (Exception ex)
            {
                // Errors become the returned text, and the loop discards the result, so a failed
                // request only moves on to the next wait.
                return ex.Message;
            }
        }        
    }
}
