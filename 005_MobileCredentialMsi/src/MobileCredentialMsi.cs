/*
 * Windows Installer custom actions that set up and tear down an IIS site for the product:
 * CreateWebsite and DeleteWebsite add or remove a site, SetApplicationPool and
 * ConfigureApplicationPool prepare the pool a web app runs in, EnableSSL and RequireSSL manage the
 * https binding and the sslFlags access setting, and InstallIIS enables IIS features through dism.
 * Each action reads its inputs from session properties named CA_... and returns Success or Failure
 * to the installer. Some log through session.Log and others through the CustomAction helper, which
 * writes to a log file in the temp folder. Edits made through ServerManager are only written at
 * CommitChanges, so each IIS action gathers its edits on one ServerManager and commits them. The
 * certificate helpers record the LocalMachine store's thumbprints before running selfssl7.exe and
 * compare afterwards to find the new certificate.
 */
using System;
using System.IO;
using System.Diagnostics;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Web.Administration;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Linq;
using Garbenia.Install;

namespace MobileCredentialMsi
{
    /// <summary>
    /// Holds only static members; the methods marked [CustomAction] are the entry points the
    /// installer calls, and the private helpers, properties and string tables exist to support
    /// them.
    /// </summary>
    public class MobileCredentialMsi
    {
        /// <summary>
        /// Creates the site named by CA_WEBSITENAME with physical folder CA_WEBSITEDIR and the port
        /// in CA_WEBSITEPORT, and makes CA_APPPOOLNAME the default pool for its applications. An
        /// existing site of that name counts as success, so running the action twice does no harm.
        /// Any exception, such as a port like "80a" that Convert.ToInt32 cannot parse, is logged
        /// and becomes Failure.
        /// </summary>
        [CustomAction]
        public static ActionResult CreateWebsite(Session session)
        {
            string websiteName = session["CA_WEBSITENAME"];
            string folder = session["CA_WEBSITEDIR"];
            string port = session["CA_WEBSITEPORT"];
            string appPoolName = session["CA_APPPOOLNAME"];

            session.Log("Creating website {0}", websiteName);
            // Each action opens its own ServerManager, so edits from one action are not seen by
            // another until they are committed.
            ServerManager serverManager = new ServerManager();
            ActionResult result = ActionResult.Success;

            try
            {
                // If the site already exists, bail now
                if (null != serverManager.Sites[websiteName])
                {
                    // The existing site keeps its folder, port and pool even when they differ from
                    // the properties read above.
                    session.Log("Website already exists, nothing to do here");
                    return result;
                }

                // Create the site and map it to the requested AppPoolName
                session.Log("Creating website '{0}' at path '{1}' on port {2}", websiteName, folder, port);
                // Adding with a port number gives the site an http binding on that port; example:
                // "8080" is converted to 8080 before the call.
                Site site = serverManager.Sites.Add(websiteName, folder, Convert.ToInt32(port));
                // Sets the pool that the site's applications use when they name none of their own.
                site.ApplicationDefaults.ApplicationPoolName = appPoolName;
                // Nothing is saved before this line, so an exception thrown earlier leaves the IIS
                // configuration as it was.
                serverManager.CommitChanges();
            }
            catch (Exception ex)
            {
                // Only the message is logged here, unlike SetApplicationPool, which logs the whole
                // exception.
                session.Log("CreateWebsite error: {0}", ex.Message);
                result = ActionResult.Failure;
            }

            return result;
        }

        /// <summary>
        /// Removes the site named by CA_WEBSITENAME. A missing site counts as success, so the
        /// action can run again after the site is gone; any exception during lookup, removal or
        /// commit becomes Failure.
        /// </summary>
        [CustomAction]
        public static ActionResult DeleteWebsite(Session session)
        {
            string websiteName = session["CA_WEBSITENAME"];

            session.Log("Deleting website {0}", websiteName);
            ServerManager serverManager = new ServerManager();
            ActionResult result = ActionResult.Success;

            try
            {
                // Get the site if it does exist; leave it alone if it doesn't
                Site site = serverManager.Sites[websiteName];
                if (null == site)
                {
                    session.Log("Website already deleted, nothing to do");
                    return result;
                }

                // Webapp gets deleted along with the site; just blow away the site
                serverManager.Sites.Remove(site);
                // The removal exists only in memory until this commit writes it out.
                serverManager.CommitChanges();
            }
            catch (Exception ex)
            {
                session.Log("DeleteWebsite error: {0}", ex.Message);
                result = ActionResult.Failure;
            }

            return result;
        }

        /// <summary>
        /// Moves the web application CA_WEBAPPNAME on site CA_WEBSITENAME into pool CA_APPPOOLNAME.
        /// It first runs aspnet_regiis -ir, then looks up the site and the application and commits
        /// the new pool name. A missing site returns Failure before the try block. A missing
        /// application is thrown as an exception so that the catch logs it and returns Failure.
        /// </summary>
        [CustomAction]
        public static ActionResult SetApplicationPool(Session session)
        {
            string siteName = session["CA_WEBSITENAME"];
            string webAppName = session["CA_WEBAPPNAME"];
            string appPoolName = session["CA_APPPOOLNAME"];

            session.Log("Changing Application Pool for web app {0}", webAppName);

            // Called every time, whether or not the pool exists; the helper runs aspnet_regiis
            // without checking appPoolName first.
            CreateAppPoolIfNotExists(session, appPoolName);

            ServerManager serverManager = new ServerManager();
            // The Sites indexer returns null for an unknown name rather than throwing, which the
            // null check below relies on.
            Site site = serverManager.Sites[siteName];

            if (null == site) 
            {
                session.Log("There is no website named {0}", siteName);
                return ActionResult.Failure;
            }
            
            ActionResult result = ActionResult.Success;

            try
            {

                session.Log("Looking for web application '{0}' on website '{1}'", webAppName, siteName);
                // Lists every application on the site in the log. Each log call has its own try,
                // so one failing ToString does not stop the listing.
                foreach (var app in site.Applications)
                {
                    try
                    {
                        session.Log("Found web app {0}", app.ToString());
                    }
                    catch (Exception)
                    {
                        session.Log("Bad web app");
                    }
                }

                session.Log("Getting app {0}", webAppName);

                // Matching is a case-insensitive substring test on the path, and the first hit in
                // collection order wins. Example: webAppName "app" matches both "/App1" and
                // "/MyApp", and whichever comes first is changed. An empty name matches the first
                // application of all, since every path contains "". A null name makes ToLower
                // throw, and the catch turns that into Failure.
                Microsoft.Web.Administration.Application application = site.Applications.FirstOrDefault((a) => a.Path.ToLower().Contains(webAppName.ToLower()));
                if (application == null)
                {
                    throw new Exception("Could not find web app '" + (webAppName ?? "unknown") + "'");
                }

                session.Log("Changing Application Pool name from '{0}', to '{1}'", application.ApplicationPoolName, appPoolName);

                // Only this application's pool changes; the site's other applications and its
                // defaults keep theirs.
                application.ApplicationPoolName = appPoolName;
                serverManager.CommitChanges();
                
            }
            catch (Exception ex)
            {
                // Logs the whole exception, including its type and stack trace, not only the
                // message.
                session.Log("SetApplicationPool error: {0}", ex);
                result = ActionResult.Failure;
            }

            return result;
        }

        /// <summary>
        /// Runs aspnet_regiis.exe -ir from the .NET 4 Framework folder found by FindDotNetPath. The
        /// appPoolName argument is not used in the body, and the method does not check whether a
        /// pool exists.
        /// </summary>
        private static void CreateAppPoolIfNotExists(Session session, string appPoolName)
        {
            // The helper is disposed when the using block ends, after ShellExecute returns; no
            // result of the command is examined.
            using (CustomAction ca = new Garbenia.Install.CustomAction(Path.Combine(Path.GetTempPath(), "GarbeniaMobileCredential.log")))
            {
                session.Log("Reinstalling ASP.NET to create the Application Pool(s)");

                string fileName = Path.Combine(FindDotNetPath(), "aspnet_regiis.exe");
                string args = "-ir";
                ca.ShellExecute(fileName, args);
            }
        }

        /// <summary>
        /// Lists the folders that match %SystemRoot%\Microsoft.NET\Framework\v4.* and returns the
        /// first as a full path, for example ...\Microsoft.NET\Framework\v4.0.30319. The search is
        /// in the 32-bit Framework folder, not Framework64. When there are several v4.* folders,
        /// the first one the file system lists is chosen. When there are none, it returns only the
        /// folder name below, without the Framework path in front of it.
        /// </summary>
        private static string FindDotNetPath()
        {
            // Throws if SystemRoot is unset, since Path.Combine rejects null, and throws if the
            // Framework folder does not exist.
            var folders = Directory.GetDirectories(Path.Combine(Environment.GetEnvironmentVariable("SystemRoot"), @"Microsoft.NET\Framework"), "v4.*");

            if (folders.Length > 0)
            {
                return folders[0];
            }
            
            return @"v4.0.30319";
        }
        
        /// <summary>
        /// Tunes pool CA_APPPOOLNAME by running command-line tools instead of using ServerManager.
        /// On Windows Server 2003 it sets ShutdownTimeLimit to 0 through adsutil.vbs under cscript.
        /// On any other version it runs appcmd five times: to remove the CPU limit and its reset
        /// interval, set periodic recycling to 30 days, turn off the idle timeout and run the pool
        /// as LocalSystem. No command's result is checked, and the only value the method returns is
        /// Success.
        /// </summary>
        [CustomAction]
        public static ActionResult ConfigureApplicationPool(Session session)
        {
            string appPoolName = session["CA_APPPOOLNAME"];

            string fileName = string.Empty;
            string args = string.Empty;

            using (CustomAction ca = new Garbenia.Install.CustomAction(Path.Combine(Path.GetTempPath(), "GarbeniaMobileCredential.log")))
            {
                // Only the Server 2003 value selects the adsutil path; every other OSVersionEx
                // value takes the appcmd branch.
                if (OSVersionEx.SystemInfo.Version == OSVersionEx.WindowsVersion.WindowsServer2003)
                {
                    fileName = "cscript";
                    // SystemDrive holds something like "C:" with no separator, so the backslash is
                    // appended first; the result is C:\Inetpub\AdminScripts\adsutil.vbs.
                    string adsutil = Path.Combine(Environment.GetEnvironmentVariable("SystemDrive") + "\\", @"Inetpub\AdminScripts\adsutil.vbs");
                    // The metabase path W3SVC/AppPools/<name>/ShutdownTimeLimit is quoted so a
                    // pool name with spaces stays one argument.
                    args = string.Format("{0} set \"W3SVC/AppPools/{1}/ShutdownTimeLimit\" 0", adsutil, appPoolName);
                    ca.ShellExecute(fileName, args);
                }
                else
                {
                    // appcmd lives in System32\inetsrv; Environment.SystemDirectory supplies the
                    // System32 path for this process.
                    fileName = Path.Combine(Environment.SystemDirectory, @"inetsrv\appcmd");
                    // A CPU limit of 0 means the pool has no CPU limit.
                    args = string.Format("set apppool /apppool.name: \"{0}\" /cpu.limit:0", appPoolName);
                    ca.ShellExecute(fileName, args);

                    // IIS time spans use days.hh:mm:ss, so 00.00:00:00 is zero and turns off the
                    // CPU reset interval.
                    args = string.Format("set apppool /apppool.name: \"{0}\" /cpu.resetInterval:00.00:00:00", appPoolName);
                    ca.ShellExecute(fileName, args);

                    // 30.00:00:00 reads as 30 days, so the pool is recycled on a timer once every
                    // 30 days.
                    args = string.Format("set apppool /apppool.name: \"{0}\" /recycling.periodicRestart.time:30.00:00:00", appPoolName);
                    ca.ShellExecute(fileName, args);

                    // An idle timeout of zero keeps the worker process running even when no
                    // requests arrive.
                    args = string.Format("set apppool /apppool.name: \"{0}\" /processModel.idleTimeout:00.00:00:00", appPoolName);
                    ca.ShellExecute(fileName, args);

                    // The worker process then runs under the LocalSystem account. Each appcmd call
                    // here sets a single attribute, which is why there are five separate runs.
                    args = string.Format("set apppool /apppool.name: \"{0}\" /processModel.identityType:LocalSystem", appPoolName);
                    ca.ShellExecute(fileName, args);
                }
            }

            return ActionResult.Success;
        }

        /// <summary>
        /// Sets sslFlags at location "&lt;site&gt;/&lt;app&gt;" from CA_ENABLESSL: "Ssl" when true,
        /// which requires https, and "SslNegotiateCert" when false. Unlike EnableSSL, it does not
        /// add or remove any binding.
        /// </summary>
        [CustomAction]
        public static ActionResult RequireSSL(Session session)
        {
            string enablessl = session["CA_ENABLESSL"];
            string webSiteName = session["CA_WEBSITENAME"];
            string webAppName = session["CA_WEBAPPNAME"];

            try
            {
                // Convert.ToBoolean accepts "True" or "False" in any letter case; other text such
                // as "1" throws and returns Failure, and a null string gives false.
                bool enable = Convert.ToBoolean(enablessl);

                ServerManager serverManager = new ServerManager();

                var config = serverManager.GetApplicationHostConfiguration();
                // The second argument is a location path. Example: site "Site A" and app "Cred"
                // give "Site A/Cred", so the setting is stored for that location in
                // applicationHost.config.
                var accessSection = config.GetSection("system.webServer/security/access", webSiteName + "/" + webAppName);
                accessSection["sslFlags"] = enable ? "Ssl" : "SslNegotiateCert";

                serverManager.CommitChanges();
                return ActionResult.Success;
            }
            catch (Exception ex)
            {
                session.Log("RequireSSL error: {0}", ex.Message);
                return ActionResult.Failure;
            }
        }

        /// <summary>
        /// Makes sure the site CA_WEBSITENAME has an https binding, creating a certificate in the
        /// LocalMachine My store and binding it to port CA_WEBSITEPORTSSL when none exists. It then
        /// sets the web app CA_WEBAPPNAME to require SSL. It checks the site first, then hands off
        /// to the private overload with enable set to true.
        /// </summary>
        [CustomAction]
        public static ActionResult EnableSSL(Session session)
        {
            string websiteName = session["CA_WEBSITENAME"];
            string port = session["CA_WEBSITEPORTSSL"];
            string webAppName = session["CA_WEBAPPNAME"];

            session.Log("Modifying SSL for website {0}", websiteName);
            ServerManager serverManager = new ServerManager();

            ActionResult result = ActionResult.Success;

            try
            {
                // Returns Failure before any certificate work starts; the private overload repeats
                // this check on its own.
                if (null == serverManager.Sites[websiteName])
                {
                    session.Log("There is no website named {0}", websiteName);
                    return ActionResult.Failure;
                }

                // StoreName.My means the certificate is both looked up in and bound from the
                // LocalMachine Personal store.
                result = EnableSSL(serverManager, session, true, websiteName, port, webAppName, StoreName.My);
            }
            catch (Exception ex)
            {
                session.Log("EnableSSL error: {0}", ex.Message);
                result = ActionResult.Failure;
            }

            return result;
        }

        /// <summary>
        /// Enables IIS when the registry shows it missing. The work and its logging go through
        /// InternalInstallIIS, which writes to the temp log file rather than to the session log.
        /// </summary>
        [CustomAction]
        public static ActionResult InstallIIS(Session session)
        {
            session.Log("Installing Internet Information Services");
            return InternalInstallIIS(Path.Combine(Path.GetTempPath(), "GarbeniaMobileCredential.log"));
        }

        /// <summary>
        /// With enable true, it keeps any existing https binding, or else runs selfssl7 to create a
        /// certificate and binds it to *:port, then sets sslFlags to Ssl. With enable false, it
        /// removes the first https binding and sets sslFlags to SslNegotiateCert. All edits share
        /// serverManager, so the access setting is saved by the final CommitChanges of its branch.
        /// On the enable path an added binding is committed earlier, on its own. Errors from the
        /// final commit are swallowed.
        /// </summary>
        private static ActionResult EnableSSL(ServerManager serverManager, Session session, bool enable, string webSiteName, string webSitePort, string webAppName, StoreName storeName)
        {
            X509Certificate2 certificate = null;

            Site site = serverManager.Sites[webSiteName];

            if (null == site)
            {
                session.Log("There is no website named {0}", webSiteName);
                return ActionResult.Failure;
            }

            if (enable)
            {
                // Only the protocol is tested, not the port: an https binding on any port counts
                // as present, so webSitePort is not used when one already exists.
                try
                {
                    // if this throws then there is no cert and we have to create one
                    if (null != site.Bindings.First((binding) => binding.Protocol.ToLower() == "https"))
                    {
                        // If we get here then a previous cert exists; leave it alone
                        session.Log("Previous certificate exists, so leave it unmolested");
                    }
                    else
                    {
                        throw new Exception("No https binding exists!");
                    }
                }
                catch (Exception)
                {
                    try
                    {
                        session.Log("Installing or selecting certificate for website {0}:{1} in store {2}", webSiteName, webSitePort, storeName.ToString());

                        // CreateCertificate returns null when selfssl7 throws or adds no
                        // certificate. GetCertHash on null then throws into the catch below.
                        certificate = CreateCertificate(session["CA_INSTALLDIR"], webSiteName, webSitePort, storeName, Path.Combine(Path.GetTempPath(), "GarbeniaMobileCredential.log"));

                        session.Log("Certificate created successfully, adding https bindings");
                        // "*:{port}:" means all IP addresses, the given port and no host name;
                        // example: port 443 gives "*:443:". The three-argument Add creates an
                        // https binding tied to this certificate's hash in the named store, here
                        // "My".
                        site.Bindings.Add(string.Format("*:{0}:", webSitePort), certificate.GetCertHash(), storeName.ToString());

                        session.Log("Bindings added successfully, writing changes");
                        // This first commit saves the binding before the access section is
                        // touched, so if setting sslFlags fails below, the binding stays in place.
                        serverManager.CommitChanges();

                        session.Log("Changes written successfully");
                    }
                    catch (Exception sx)
                    {
                        // With no https binding, SSL is not required and the action fails.
                        session.Log("Error installing certificate: {0}", sx.Message);
                        return ActionResult.Failure;
                    }
                }

                // Now force https for that web app
                try
                {
                    // Uses the same ServerManager, so this sslFlags edit joins the pending changes
                    // that the commit below writes.
                    var config = serverManager.GetApplicationHostConfiguration();
                    var accessSection = config.GetSection("system.webServer/security/access", webSiteName + "/" + webAppName);
                    accessSection["sslFlags"] = "Ssl"; // Require SSL
                }
                catch (Exception wx)
                {
                    session.Log("Error configuring the web application for https-only {0}: {1}", webAppName, wx.Message);
                    // Besides a certificate error, this is the only Failure result on the enable
                    // path. Every other error in this method is logged or swallowed.
                    return ActionResult.Failure;
                }

                try
                {
                    serverManager.CommitChanges();
                }
                catch
                {
                    // we're not sure if this will work, so if we get an error, ignore
                }
            }
            else
            {
                // With no SSL, lets remove the 'https' binding if it exists
                try
                {
                    // Only the first https binding is removed, so a site with several keeps the
                    // rest. The certificate itself stays in the store. When there is no https
                    // binding, First throws and the empty catch absorbs it.
                    var httpsBinding = site.Bindings.First((binding) => binding.Protocol.ToLower() == "https");
                    if (null != httpsBinding)
                    {
                        site.Bindings.Remove(httpsBinding);
                    }
                }
                catch
                {
                    // No biggy if this fails; it just means there's no ssl anyway
                }

                // Now make sure we don't require https for this webapp
                try
                {
                    var config = serverManager.GetApplicationHostConfiguration();
                    var accessSection = config.GetSection("system.webServer/security/access", webSiteName + "/" + webAppName);
                    // Leaving out the Ssl flag means https is no longer required for this web app.
                    accessSection["sslFlags"] = "SslNegotiateCert";
                }
                catch (Exception wx)
                {
                    session.Log("Error forcing the web app to SslNegotiateCert: {0}", wx.Message);
                }

                try
                {
                    // Writes the binding removal and the sslFlags change in a single commit.
                    serverManager.CommitChanges();
                }
                catch
                {
                    // we're not sure if this will work, so if we get an error, ignore
                }
            }


            // Reached by every path that did not return Failure above, including when the final
            // commit threw.
            return ActionResult.Success;
        }

        /// <summary>
        /// Runs selfssl7.exe from the install folder. The site name is quoted so a name with spaces
        /// stays one argument. An exception from the launch returns null, and otherwise the store
        /// is searched, after the log is closed, for the certificate selfssl7 added.
        /// </summary>
        private static X509Certificate2 CreateCertificate(string installDir, string defaultWebSite, string port, StoreName store, string logFile)
        {
            // Records the thumbprints held before selfssl7 runs, so FindFirstCertificate can tell
            // which certificate is new. Example: if the store held A and B before and holds A, B
            // and C afterwards, C is returned. Enumerating Certificates to the end closes the
            // store again.
            var existing = new HashSet<string>(Certificates(StoreLocation.LocalMachine, store).Select(c => c.Thumbprint));
            using (CustomAction ca = new CustomAction(logFile))
            {
                try
                {
                    string selfssl = Path.Combine(installDir, "selfssl7.exe");
                    // Example: site "Site A" and port 443 give /Q /T /I /S "Site A" /V 3650 /P
                    // 443.
                    string args = string.Format("/Q /T /I /S \"{0}\" /V 3650 /P {1}", defaultWebSite, port);
                    
                    // The value ShellExecute returns is not checked, so a failed run only shows up
                    // as no new certificate being found.
                    ca.ShellExecute(selfssl, args, 0);
                }
                catch (Exception ex)
                {
                    ca.WriteLine("Error creating certificate: {0}", ex.Message);
                    return null;
                }
            }

            return FindFirstCertificate(store, existing);
        }

        /// <summary>
        /// Returns the first certificate the LocalMachine store enumerates whose thumbprint is not
        /// among existing, the ones it held before, or null when there is none.
        /// </summary>
        private static X509Certificate2 FindFirstCertificate(StoreName store, HashSet<string> existing)
        {
            X509Certificate2 found = null;

            // Breaking out of the loop disposes the iterator, which runs the finally block in
            // Certificates and closes the store. Example: with A and B already present and the
            // store listing A, C, B, D, C is returned, because order follows the store's
            // enumeration.
            foreach (var c in Certificates(StoreLocation.LocalMachine, store))
            {
                if (existing.Contains(c.Thumbprint))
                    continue;
                found = c;
                break;
            }
            
            return found;
        }

        /// <summary>
        /// Removes every LocalMachine certificate in the store whose FriendlyName equals
        /// friendlyName, using the ordinal, case-sensitive string comparison. Each removal opens
        /// the store again, read-write, through RemoveCertificate while the read-only enumeration
        /// is still open.
        /// </summary>
        private static void DeleteCertificates(string friendlyName, StoreName store)
        {
            foreach (var c in Certificates(StoreLocation.LocalMachine, store))
            {
                if (c.FriendlyName == friendlyName)
                {
                    RemoveCertificate(c, store);
                }
            }
        }

        /// <summary>
        /// Opens the LocalMachine store read-write, which needs administrative rights, removes the
        /// certificate, and closes the store in finally even when Open or Remove throws.
        /// </summary>
        private static void RemoveCertificate(X509Certificate2 certificate, StoreName store)
        {
            X509Store x509Store = new X509Store(store, StoreLocation.LocalMachine);

            try
            {
                x509Store.Open(OpenFlags.ReadWrite);
                x509Store.Remove(certificate);
            }
            finally
            {
                x509Store.Close();
            }
        }


        /// <summary>
        /// Counterpart of RemoveCertificate: it adds the certificate with the same open, act and
        /// close pattern, closing the store even when Add throws.
        /// </summary>
        private static void InstallCertificate(X509Certificate2 certificate, StoreName store)
        {
            X509Store x509Store = new X509Store(store, StoreLocation.LocalMachine);

            try
            {
                x509Store.Open(OpenFlags.ReadWrite);
                x509Store.Add(certificate);
            }
            finally
            {
                x509Store.Close();
            }
        }

        /// <summary>
        /// An iterator, so the store is opened only once enumeration starts. The finally block
        /// closes it when enumeration ends or the enumerator is disposed, as foreach and LINQ's
        /// Select both do. Each call reads the store as it is at that moment, which is why
        /// CreateCertificate gets two separate lists, one before selfssl7 runs and one after.
        /// </summary>
        private static IEnumerable<X509Certificate2> Certificates(StoreLocation location, StoreName store)
        {
            X509Store x509Store = new X509Store(store, location);

            try
            {
                x509Store.Open(OpenFlags.ReadOnly);
                foreach (X509Certificate2 certificate2 in x509Store.Certificates)
                {
                    yield return certificate2;
                }
            }
            finally
            {
                x509Store.Close();
            }
        }

        /// <summary>
        /// Returns at once when IISInstalled is true. Otherwise it deletes the old IA_IIS.txt and
        /// chooses dism.exe. On Vista, 7, 8, 8.1, Server 2008 and 2008 R2 it fills in an unattend
        /// template and applies it in one dism run. On any other version it enables each feature in
        /// _Server2012_IIS_List one at a time, then IIS-WebServer once more. The last dism exit
        /// code decides the result: 0 is Success and anything else is Failure.
        /// </summary>
        private static ActionResult InternalInstallIIS(string logFile)
        {
            string text = string.Empty;

            // The unattend file and dism's log both sit in the temp folder: IA_IIS.txt and, beside
            // it, the log path IA_IISLog.
            string tempFile = Path.Combine(Path.GetTempPath(), "IA_IIS.txt");

            if (IISInstalled)
            {
                return ActionResult.Success;
            }

            try
            {
                // Clears a file left from an earlier run. File.Delete does not throw for a missing
                // file, and any other error is ignored.
                File.Delete(tempFile);
            }
            catch
            {
            }

            using (CustomAction ca = new CustomAction(logFile))
            {
                try
                {
                    ca.WriteLine("Checking for Internet Information Services...");

                    if (IISInstalled)
                    {
                        if (OSVersionEx.SystemInfo.Version == OSVersionEx.WindowsVersion.WindowsXP || OSVersionEx.SystemInfo.Version == OSVersionEx.WindowsVersion.WindowsServer2003)
                        {
                            text = "Internet Information Services already installed.";
                            ca.WriteLine(text);
                            return ActionResult.Success;
                        }
                    }

                    text = "Installing Internet Information Services...";
                    ca.WriteLine(text);
                    string fileName = string.Empty;
                    string args = string.Empty;

                    // windir\SysNative reaches the 64-bit System32 from a 32-bit process on 64-bit
                    // Windows, so the native dism runs. When that path does not exist, as for a
                    // 64-bit process or on 32-bit Windows, the System32 copy is used instead.
                    fileName = Path.Combine(System.Environment.GetEnvironmentVariable("windir", EnvironmentVariableTarget.Machine), @"SysNative\dism.exe");

                    if (!File.Exists(fileName))
                    {
                        fileName = Path.Combine(Environment.SystemDirectory, @"dism.exe");
                    }

                    // unattend stays null for other versions. The condition below lists the same
                    // six versions, so the template block never sees null.
                    string[] unattend = null;
                    if (OSVersionEx.SystemInfo.Version == OSVersionEx.WindowsVersion.Windows8 || OSVersionEx.SystemInfo.Version == OSVersionEx.WindowsVersion.Windows81)
                    {
                        unattend = _Win8Iis;
                    }
                    else if (OSVersionEx.SystemInfo.Version == OSVersionEx.WindowsVersion.Windows7 || OSVersionEx.SystemInfo.Version == OSVersionEx.WindowsVersion.WindowsVista)
                    {
                        unattend = _Win7Iis;
                    }
                    else if (OSVersionEx.SystemInfo.Version == OSVersionEx.WindowsVersion.WindowsServer2008 || OSVersionEx.SystemInfo.Version == OSVersionEx.WindowsVersion.WindowsServer2008R2)
                    {
                        unattend = _Server2008Iis;
                    }

                    if (OSVersionEx.SystemInfo.Version == OSVersionEx.WindowsVersion.Windows8 ||
                        OSVersionEx.SystemInfo.Version == OSVersionEx.WindowsVersion.Windows81 ||
                        OSVersionEx.SystemInfo.Version == OSVersionEx.WindowsVersion.WindowsVista ||
                        OSVersionEx.SystemInfo.Version == OSVersionEx.WindowsVersion.WindowsServer2008 ||
                        OSVersionEx.SystemInfo.Version == OSVersionEx.WindowsVersion.WindowsServer2008R2 ||
                        OSVersionEx.SystemInfo.Version == OSVersionEx.WindowsVersion.Windows7)
                    {
                        try
                        {
                            // Array.IndexOf compares whole lines, so the placeholder here must
                            // match the template line exactly, leading tabs included.
                            int index = Array.IndexOf(unattend, "\t\t\t\tprocessorArchitecture=");
                            // Example: on 64-bit Windows the line becomes
                            // processorArchitecture="amd64", otherwise "x86".
                            unattend[index] = string.Format("\t\t\t\tprocessorArchitecture=\"{0}\"",
                                (!Is64BitOS) ? "x86" : "amd64");

                            index = Array.IndexOf(unattend, "\t\t\t\tversion=");
                            unattend[index] = string.Format("\t\t\t\tversion=\"{0}\"", RegeditVersionNumber);


                            // StreamWriter's default encoding is UTF-8, which matches the first
                            // template line, since its XML declaration names no encoding.
                            TextWriter textWriter = new StreamWriter(tempFile);
                            foreach (var item in unattend)
                            {
                                textWriter.WriteLine(item);
                            }

                            textWriter.Flush();
                            textWriter.Close();
                        }
                        catch (Exception ex)
                        {
                            // The error is only logged; the code then goes on to build the dism
                            // arguments.
                            text = string.Format("An exception has occurred trying to create the IIS install unattend file: {0}",
                                ex.Message);
                            ca.WriteLine(text);
                        }

                        // Example: with a temp folder of C:\T the arguments are /online /norestart
                        // /logpath:"C:\T\IA_IISLog" /apply-unattend:"C:\T\IA_IIS.txt".
                        args = string.Format("/online /norestart /logpath:\"{0}\" /apply-unattend:\"{1}\"",
                            Path.Combine(Path.GetDirectoryName(tempFile), Path.GetFileNameWithoutExtension(tempFile) + "Log"),
                            tempFile);
                    }
                    else
                    {
                        // Reached for any version not listed above. Each feature gets its own dism
                        // run, with /all so that its parent features are enabled too.
                        var items = _Server2012_IIS_List;
                        int installResult = 0;
                        foreach (var item in items)
                        {
                            args = string.Format("/online /norestart /logpath:\"{0}\" /enable-feature /featurename:{1} /all",
                                Path.Combine(Path.GetDirectoryName(tempFile), Path.GetFileNameWithoutExtension(tempFile) + "Log"),
                                item);

                            // Each run's exit code is only logged, so a failure on one feature
                            // does not stop the loop.
                            installResult = ca.ShellExecute(fileName, args, 0);

                            ca.WriteLine("Install Result is {0}", installResult);
                        }

                        // This final IIS-WebServer run, executed below, is the one whose exit code
                        // becomes the action's result.
                        args = string.Format("/online /norestart /logpath:\"{0}\" /enable-feature /featurename:IIS-WebServer /all",
                            Path.Combine(Path.GetDirectoryName(tempFile), Path.GetFileNameWithoutExtension(tempFile) + "Log"));
                    }

                    // Both branches meet here: dism runs once more with the arguments built above,
                    // and exit code 0 maps to Success.
                    return ca.ShellExecute(fileName, args, 0) == 0 ? ActionResult.Success : ActionResult.Failure;
                }
                catch (Exception ex)
                {
                    ca.WriteLine("Exception running IIS install: {0}", ex.Message);
                }
            }

            // Reached only after an exception in the try block above, since every other path
            // returns inside it.
            return ActionResult.Success;
        }

        /// <summary>
        /// Runs iisreset through the helper and logs to the shared temp log file. It is public but
        /// has no [CustomAction] attribute.
        /// </summary>
        public static void IISRestart()
        {
            using (CustomAction ca = new CustomAction(Path.Combine(Path.GetTempPath(), "GarbeniaMobileCredential.log")))
            {
                ca.ShellExecute("iisreset", string.Empty);
            }
        }

        /// <summary>
        /// True when HKLM\Software\Microsoft\InetStp has a non-empty PathWWWRoot value. A missing
        /// key or value gives false. A value that is not a string makes the cast throw, which is
        /// written to the console and also gives false.
        /// </summary>
        private static bool IISInstalled
        {
            get
            {
                try
                {
                    string text = string.Empty;
                    Microsoft.Win32.RegistryKey registryKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\Microsoft\\InetStp");
                    if (registryKey != null)
                    {
                        text = (string)registryKey.GetValue("PathWWWRoot", "");
                    }

                    return text.Length > 0;
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }

                return false;
            }
        }

        /// <summary>
        /// True on 64-bit Windows, also when the installer process itself is 32-bit.
        /// </summary>
        private static bool Is64BitOS
        {
            get
            {
                return Environment.Is64BitOperatingSystem;
            }
        }

        private static string RegeditVersionNumber
        {
            get
            {
                Microsoft.Win32.RegistryKey registryKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\Microsoft\\DataAccess");
                if (registryKey != null)
                {
                    return registryKey.GetValue("Version") as string;
                }

                // GetVersionInfo throws if regedit.exe is missing. Nothing here catches that, so
                // the catch around the template code in InternalInstallIIS logs it.
                FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(Path.Combine(Environment.GetEnvironmentVariable("WINDIR"), "regedit.exe"));

                return string.Format("{0}.{1}.{2}.{3}",
                    versionInfo.FileMajorPart,
                    versionInfo.FileMinorPart,
                    versionInfo.FileBuildPart,
                    versionInfo.FilePrivatePart);
            }
        }

        /// <summary>
        /// Unattend template used for Windows 7 and Vista. Its version= and processorArchitecture=
        /// lines are placeholders that InternalInstallIIS fills in before writing the file, and
        /// each selection line turns one feature on.
        /// </summary>
        private static string[] _Win7Iis = new string[]
		{
			"<?xml version=\"1.0\" ?> ",
			"<unattend xmlns=\"urn:schemas-microsoft-com:unattend\" ",
			"\txmlns:wcm=\"http://schemas.microsoft.com/WMIConfig/2002/State\">",
			"\t<servicing> ",
			"\t\t<!-- Install a selectable update in a package that is in the Windows Foundation namespace --> ",
			"\t\t<package action=\"configure\"> ",
			"\t\t\t<AssemblyIdentity ",
			"\t\t\t\tname=\"Microsoft-Windows-Foundation-Package\"",
			"\t\t\t\tversion=",
			"\t\t\t\tlanguage=\"neutral\"",
			"\t\t\t\tprocessorArchitecture=",
			"\t\t\t\tpublicKeyToken=\"31bf3856ad364e35\"",
			"\t\t\t\tversionScope=\"nonSxS\"",
			"\t\t\t/>",
			"\t\t\t<selection name=\"TelnetClient\" state=\"true\"/> ",
			"\t\t\t<selection name=\"IIS-WebServerRole\" state=\"true\"/> ",
			"\t\t\t<selection name=\"IIS-WebServer\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-CommonHttpFeatures\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-StaticContent\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-DefaultDocument\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-DirectoryBrowsing\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-HttpErrors\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-HttpRedirect\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-ApplicationDevelopment\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-ASPNET\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-NetFxExtensibility\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-ASP\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-CGI\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-ISAPIExtensions\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-ISAPIFilter\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-ServerSideIncludes\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-HealthAndDiagnostics\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-HttpLogging\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-LoggingLibraries\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-RequestMonitor\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-HttpTracing\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-CustomLogging\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-ODBCLogging\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-Security\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-BasicAuthentication\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-WindowsAuthentication\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-DigestAuthentication\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-ClientCertificateMappingAuthentication\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-IISCertificateMappingAuthentication\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-URLAuthorization\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-RequestFiltering\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-IPSecurity\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-Performance\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-HttpCompressionStatic\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-HttpCompressionDynamic\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-WebServerManagementTools\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-ManagementConsole\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-ManagementScriptingTools\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-ManagementService\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-IIS6ManagementCompatibility\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-Metabase\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-WMICompatibility\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-LegacyScripts\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-LegacySnapIn\" state=\"true\"/>",
			"\t\t\t</package> ",
			"\t</servicing> ",
			"</unattend>"
		};

        /// <summary>
        /// Same layout as _Win7Iis, used for Windows 8 and 8.1, with NetFx4-AdvSrvs,
        /// NetFx4Extended-ASPNET45, IIS-ApplicationInit, IIS-ASPNET45 and IIS-NetFxExtensibility45
        /// added.
        /// </summary>
        private static string[] _Win8Iis = new string[]
		{
			"<?xml version=\"1.0\" ?> ",
			"<unattend xmlns=\"urn:schemas-microsoft-com:unattend\" ",
			"\txmlns:wcm=\"http://schemas.microsoft.com/WMIConfig/2002/State\">",
			"\t<servicing> ",
			"\t\t<!-- Install a selectable update in a package that is in the Windows Foundation namespace --> ",
			"\t\t<package action=\"configure\"> ",
			"\t\t\t<AssemblyIdentity ",
			"\t\t\t\tname=\"Microsoft-Windows-Foundation-Package\"",
			"\t\t\t\tversion=",
			"\t\t\t\tlanguage=\"neutral\"",
			"\t\t\t\tprocessorArchitecture=",
			"\t\t\t\tpublicKeyToken=\"31bf3856ad364e35\"",
			"\t\t\t\tversionScope=\"nonSxS\"",
			"\t\t\t/>",
			"\t\t\t<selection name=\"TelnetClient\" state=\"true\"/> ",
			"\t\t\t<selection name=\"NetFx4-AdvSrvs\" state=\"true\"/>",
			"\t\t\t<selection name=\"NetFx4Extended-ASPNET45\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-WebServerRole\" state=\"true\"/> ",
			"\t\t\t<selection name=\"IIS-WebServer\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-CommonHttpFeatures\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-StaticContent\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-DefaultDocument\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-DirectoryBrowsing\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-HttpErrors\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-HttpRedirect\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-ApplicationDevelopment\" state=\"true\"/>",
            "\t\t\t<selection name=\"IIS-ApplicationInit\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-ASPNET\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-ASPNET45\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-NetFxExtensibility\" state=\"true\"/>",
            "\t\t\t<selection name=\"IIS-NetFxExtensibility45\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-ASP\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-CGI\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-ISAPIExtensions\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-ISAPIFilter\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-ServerSideIncludes\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-HealthAndDiagnostics\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-HttpLogging\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-LoggingLibraries\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-RequestMonitor\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-HttpTracing\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-CustomLogging\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-ODBCLogging\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-Security\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-BasicAuthentication\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-WindowsAuthentication\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-DigestAuthentication\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-ClientCertificateMappingAuthentication\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-IISCertificateMappingAuthentication\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-URLAuthorization\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-RequestFiltering\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-IPSecurity\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-Performance\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-HttpCompressionStatic\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-HttpCompressionDynamic\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-WebServerManagementTools\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-ManagementConsole\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-ManagementScriptingTools\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-ManagementService\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-IIS6ManagementCompatibility\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-Metabase\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-WMICompatibility\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-LegacyScripts\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-LegacySnapIn\" state=\"true\"/>",
			"\t\t\t</package> ",
			"\t</servicing> ",
			"</unattend>"
		};

        /// <summary>
        /// Has the same lines as _Win7Iis, and is used for Server 2008 and 2008 R2.
        /// </summary>
        private static string[] _Server2008Iis = new string[]
		{
			"<?xml version=\"1.0\" ?> ",
			"<unattend xmlns=\"urn:schemas-microsoft-com:unattend\" ",
			"\txmlns:wcm=\"http://schemas.microsoft.com/WMIConfig/2002/State\">",
			"\t<servicing> ",
			"\t\t<!-- Install a selectable update in a package that is in the Windows Foundation namespace --> ",
			"\t\t<package action=\"configure\"> ",
			"\t\t\t<AssemblyIdentity ",
			"\t\t\t\tname=\"Microsoft-Windows-Foundation-Package\"",
			"\t\t\t\tversion=",
			"\t\t\t\tlanguage=\"neutral\"",
			"\t\t\t\tprocessorArchitecture=",
			"\t\t\t\tpublicKeyToken=\"31bf3856ad364e35\"",
			"\t\t\t\tversionScope=\"nonSxS\"",
			"\t\t\t/>",
			"\t\t\t<selection name=\"TelnetClient\" state=\"true\"/> ",
			"\t\t\t<selection name=\"IIS-WebServerRole\" state=\"true\"/> ",
			"\t\t\t<selection name=\"IIS-WebServer\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-CommonHttpFeatures\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-StaticContent\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-DefaultDocument\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-DirectoryBrowsing\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-HttpErrors\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-HttpRedirect\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-ApplicationDevelopment\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-ASPNET\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-NetFxExtensibility\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-ASP\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-CGI\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-ISAPIExtensions\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-ISAPIFilter\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-ServerSideIncludes\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-HealthAndDiagnostics\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-HttpLogging\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-LoggingLibraries\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-RequestMonitor\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-HttpTracing\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-CustomLogging\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-ODBCLogging\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-Security\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-BasicAuthentication\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-WindowsAuthentication\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-DigestAuthentication\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-ClientCertificateMappingAuthentication\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-IISCertificateMappingAuthentication\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-URLAuthorization\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-RequestFiltering\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-IPSecurity\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-Performance\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-HttpCompressionStatic\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-HttpCompressionDynamic\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-WebServerManagementTools\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-ManagementConsole\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-ManagementScriptingTools\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-ManagementService\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-IIS6ManagementCompatibility\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-Metabase\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-WMICompatibility\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-LegacyScripts\" state=\"true\"/>",
			"\t\t\t<selection name=\"IIS-LegacySnapIn\" state=\"true\"/>",
			"\t\t\t</package> ",
			"\t</servicing> ",
			"</unattend>"
		};

        /// <summary>
        /// Feature names passed to dism one per /enable-feature run, in this order, for versions
        /// outside the template branch. It has the .NET 4.5 features of _Win8Iis but leaves out
        /// NetFx4-AdvSrvs.
        /// </summary>
        private static string[] _Server2012_IIS_List = new[]
             { 
                 "TelnetClient", 
                 "NetFx4Extended-ASPNET45",
                 "IIS-WebServerRole",
                 "IIS-WebServer",
                 "IIS-CommonHttpFeatures",
                 "IIS-StaticContent",
                 "IIS-DefaultDocument",
                 "IIS-DirectoryBrowsing",
                 "IIS-HttpErrors",
                 "IIS-HttpRedirect",
                 "IIS-ApplicationDevelopment",
                 "IIS-ApplicationInit",
                 "IIS-ASPNET",
                 "IIS-ASPNET45",
                 "IIS-NetFxExtensibility", 
                 "IIS-NetFxExtensibility45",
                 "IIS-ASP",
                 "IIS-CGI",
                 "IIS-ISAPIExtensions",
                 "IIS-ISAPIFilter",
                 "IIS-ServerSideIncludes",
                 "IIS-HealthAndDiagnostics",
                 "IIS-HttpLogging",
                 "IIS-LoggingLibraries",
                 "IIS-RequestMonitor",
                 "IIS-HttpTracing",
                 "IIS-CustomLogging",
                 "IIS-ODBCLogging",
                 "IIS-Security",
                 "IIS-BasicAuthentication", 
                 "IIS-WindowsAuthentication", 
                 "IIS-DigestAuthentication",
                 "IIS-ClientCertificateMappingAuthentication", 
                 "IIS-IISCertificateMappingAuthentication", 
                 "IIS-URLAuthorization",
                 "IIS-RequestFiltering", 
                 "IIS-IPSecurity",
                 "IIS-Performance",
                 "IIS-HttpCompressionStatic",
                 "IIS-HttpCompressionDynamic",
                 "IIS-WebServerManagementTools",
                 "IIS-ManagementConsole",
                 "IIS-ManagementScriptingTools",
                 "IIS-ManagementService",
                 "IIS-IIS6ManagementCompatibility",
                 "IIS-Metabase",
                 "IIS-WMICompatibility",
                 "IIS-LegacyScripts",
                 "IIS-LegacySnapIn"
             };

        /// <summary>
        /// Lists IIS components in "name = on" lines under a [Components] heading, unlike the XML
        /// templates above.
        /// </summary>
        private static string[] _XpIis = new string[]
		{
			"[Components]",
			"iis_common = on",
			"iis_inetmgr = on",
			"iis_www = on",
			"iis_ftp = on",
			"iis_htmla = on",
			"iis_webdav = on",
			"iis_nntp = on",
			"iis_smtp = on",
			"iis_asp = on",
			"iis_serversideincludes = on",
			"aspnet = on",
			"iis_internetdataconnector = on",
			"fp_extensions = on"
		};
    } // class
}  // namespace
