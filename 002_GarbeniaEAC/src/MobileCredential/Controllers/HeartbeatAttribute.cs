/*
 * Marks a controller method for periodic calls; GenerateRoutes turns each mark into a heartbeat
 * URL with this delay, 60 seconds by default.
 */
using System;

namespace Garbenia.EAC.MobileCredential.Controllers
{
    [AttributeUsage(System.AttributeTargets.Method, AllowMultiple = false)]
    public class HeartbeatAttribute : Attribute
    {
        public HeartbeatAttribute(int delaySeconds)
        {
            DelaySeconds = delaySeconds;
        }
        public HeartbeatAttribute()
            : this(60)
        {
        }

        public int DelaySeconds { get; set; }
    }
}
