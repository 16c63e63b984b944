// Stand-in for Microsoft.Deployment.WindowsInstaller, the API Windows Installer (the host that loads
// the custom actions of 005) hands its custom actions: the session's properties and its log, the
// attribute that marks an entry point, and the result an action gives back.
using System;
using System.Collections.Generic;
using System.IO;

namespace Microsoft.Deployment.WindowsInstaller
{
    public enum ActionResult
    {
        Success,
        Failure
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CustomActionAttribute : Attribute
    {
    }

    public class Session
    {
        private readonly Dictionary<string, string> _properties = new Dictionary<string, string>();
        private readonly TextWriter _log;

        /// <summary>
        /// A session whose log goes to the given writer, the console when none is given.
        /// </summary>
        public Session(TextWriter log = null)
        {
            _log = log ?? Console.Out;
        }

        /// <summary>
        /// As in Windows Installer, a property that was never set reads as an empty string.
        /// </summary>
        public string this[string property]
        {
            get { return _properties.TryGetValue(property, out string value) ? value : string.Empty; }
            set { _properties[property] = value; }
        }

        public void Log(string format, params object[] args)
        {
            _log.WriteLine(format, args);
        }
    }
}
