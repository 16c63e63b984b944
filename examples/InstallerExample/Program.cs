// Does Windows Installer's part for the custom actions of 005: sets the session properties they
// read and runs them in an installer's order, printing each result, the session log, the commands
// the actions launched, the custom actions' own log and the IIS configuration after each step.
// Run with MONO_IOMAP=all, so the actions' Windows paths reach the stand-ins in stubs/WindowsPrograms.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Web.Administration;

namespace InstallerExample
{
    public static class Program
    {
        public static int Main()
        {
            string iisConfig = Path.Combine(Path.GetTempPath(), "applicationHost.config");
            string commands = Path.Combine(Path.GetTempPath(), "windows-programs.log");
            string actionLog = Path.Combine(Path.GetTempPath(), "GarbeniaMobileCredential.log");
            File.Delete(iisConfig);
            File.Delete(commands);
            File.Delete(actionLog);
            Session session = Prepare(iisConfig, commands, Console.Out);

            long commandsRead = 0, actionLogRead = 0;
            foreach (string action in new[] { "InstallIIS", "CreateWebsite", "SetApplicationPool", "ConfigureApplicationPool", "EnableSSL", "RequireSSL", "DeleteWebsite" })
            {
                if (action == "SetApplicationPool")
                {
                    // Windows Installer's own IIS step makes the web application the actions look for.
                    var manager = new ServerManager();
                    manager.Sites[session["CA_WEBSITENAME"]].Applications.Add("/" + session["CA_WEBAPPNAME"], session["CA_WEBSITEDIR"]);
                    manager.CommitChanges();
                }

                Console.WriteLine("== {0}: session log", action);
                var result = (ActionResult)typeof(MobileCredentialMsi.MobileCredentialMsi).GetMethod(action).Invoke(null, new object[] { session });
                Console.WriteLine("== {0}: {1}", action, result);
                Console.Write("-- commands launched:\n" + Read(commands, ref commandsRead));
                Console.Write("-- custom action log:\n" + Read(actionLog, ref actionLogRead));
                Console.WriteLine("-- IIS configuration:\n" + (File.Exists(iisConfig) ? File.ReadAllText(iisConfig) : "(none)"));
            }
            return 0;
        }

        /// <summary>
        /// The machine the installer runs on, whose Windows folder, drive and working folder are the
        /// stand-ins' folder, with IIS's configuration and the launched commands in the given files;
        /// and the session, its properties set as the installer sets them.
        /// </summary>
        public static Session Prepare(string iisConfig, string commands, TextWriter log)
        {
            string programs = Path.GetFullPath(typeof(Program).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "WindowsPrograms").Value);
            Environment.SetEnvironmentVariable("SystemRoot", Path.Combine(programs, "Windows"));
            Environment.SetEnvironmentVariable("windir", Path.Combine(programs, "Windows"));
            Environment.SetEnvironmentVariable("SystemDrive", programs);
            Environment.SetEnvironmentVariable(ServerManager.ConfigFileVariable, iisConfig);
            Environment.SetEnvironmentVariable("WINDOWS_PROGRAMS_RECORD", commands);
            Environment.CurrentDirectory = programs;

            var session = new Session(log);
            session["CA_WEBSITENAME"] = "Default Web Site";
            session["CA_WEBSITEDIR"] = "/srv/www/MobileCredential";
            session["CA_WEBSITEPORT"] = "8080";
            session["CA_WEBSITEPORTSSL"] = "8443";
            session["CA_APPPOOLNAME"] = "MobileCredentialPool";
            session["CA_WEBAPPNAME"] = "MobileCredential";
            session["CA_ENABLESSL"] = "true";
            session["CA_INSTALLDIR"] = programs;
            return session;
        }

        /// <summary>
        /// What the file gained since the last read.
        /// </summary>
        private static string Read(string file, ref long offset)
        {
            if (!File.Exists(file))
                return "";
            using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                stream.Seek(offset, SeekOrigin.Begin);
                string text = new StreamReader(stream).ReadToEnd();
                offset = stream.Length;
                return text;
            }
        }
    }
}
