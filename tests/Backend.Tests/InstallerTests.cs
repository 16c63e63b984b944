/*
 * Runs the installer's custom actions against a throwaway IIS configuration file and a file that
 * records the command lines they would run. Each test gets a session from Prepare, built on the
 * two temp paths. It calls actions in order, creating the website before setting its pool or
 * enabling SSL. It checks results through ServerManager, the raw configuration XML or the recorded
 * commands. Dispose restores the working folder, clears the configuration variable and deletes
 * both files, so the next test starts clean.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Linq;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Web.Administration;
using Xunit;
using Actions = MobileCredentialMsi.MobileCredentialMsi;

namespace Backend.Tests
{
    /// <summary>
    /// The installer actions change the process's environment and working folder, as Windows
    /// Installer's machine would have them, so they run alone.
    /// </summary>
    [CollectionDefinition("Installer", DisableParallelization = true)]
    public class InstallerCollection
    {
    }

    [Collection("Installer")]
    public class InstallerTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own pair of temp
        /// files.
        /// </summary>
        private readonly string _iisConfig = Path.GetTempFileName();
        private readonly string _commands = Path.GetTempFileName();
        /// <summary>
        /// Captured before Prepare runs, so Dispose can put the working folder back.
        /// </summary>
        private readonly string _workingFolder = Environment.CurrentDirectory;
        private readonly Session _session;

        public InstallerTests()
        {
            // GetTempFileName creates an empty file, and deleting it means the actions start with
            // no configuration file at that path instead of an empty one.
            File.Delete(_iisConfig);
            _session = InstallerExample.Program.Prepare(_iisConfig, _commands, new StringWriter());
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = _workingFolder;
            // Clears the variable that Prepare's setup depends on, so a later test does not pick
            // up this test's deleted configuration path.
            Environment.SetEnvironmentVariable(ServerManager.ConfigFileVariable, null);
            File.Delete(_iisConfig);
            File.Delete(_commands);
        }

        /// <summary>
        /// Builds a new ServerManager on each access. It returns null when no site of that name
        /// exists, which the deletion checks rely on.
        /// </summary>
        private Site Site
        {
            get { return new ServerManager().Sites["Default Web Site"]; }
        }

        private string AccessFlags(string location)
        {
            // The location takes the form "site/application", for example "Default Web
            // Site/MobileCredential".
            return (string)new ServerManager().GetApplicationHostConfiguration().GetSection("system.webServer/security/access", location)["sslFlags"];
        }

        [Fact]
        public void WebsiteIsCreatedOnceAndDeleted()
        {
            // A port that is not a number makes the action fail without leaving a site behind.
            _session["CA_WEBSITEPORT"] = "eighty";
            Assert.Equal(ActionResult.Failure, Actions.CreateWebsite(_session));
            Assert.Null(Site);

            _session["CA_WEBSITEPORT"] = "8080";
            Assert.Equal(ActionResult.Success, Actions.CreateWebsite(_session));
            Assert.Equal(8080, Site.Bindings.Single(b => b.Protocol == "http").EndPoint.Port);
            Assert.Equal("MobileCredentialPool", Site.ApplicationDefaults.ApplicationPoolName);

            // A second create with port 9090 succeeds but keeps the single 8080 binding, so an
            // existing site is left unchanged.
            _session["CA_WEBSITEPORT"] = "9090";
            Assert.Equal(ActionResult.Success, Actions.CreateWebsite(_session));
            Assert.Equal(8080, Site.Bindings.Single().EndPoint.Port);

            Assert.Equal(ActionResult.Success, Actions.DeleteWebsite(_session));
            Assert.Null(Site);
            // Deleting a site that no longer exists still reports success.
            Assert.Equal(ActionResult.Success, Actions.DeleteWebsite(_session));
        }

        [Fact]
        public void ApplicationPoolIsSetAndConfigured()
        {
            // Setting the pool fails while there is no website.
            Assert.Equal(ActionResult.Failure, Actions.SetApplicationPool(_session));

            Actions.CreateWebsite(_session);
            var manager = new ServerManager();
            // The test adds the /MobileCredential application itself before asking the action to
            // move it into the pool.
            manager.Sites["Default Web Site"].Applications.Add("/MobileCredential", "/srv/www/MobileCredential");
            manager.CommitChanges();
            Assert.Equal(ActionResult.Success, Actions.SetApplicationPool(_session));
            Assert.Equal("MobileCredentialPool", Site.Applications.Single(a => a.Path == "/MobileCredential").ApplicationPoolName);

            Assert.Equal(ActionResult.Success, Actions.ConfigureApplicationPool(_session));
            var commands = File.ReadAllLines(_commands);
            // ConfigureApplicationPool starts with two identical aspnet_regiis -ir runs, then
            // issues five appcmd settings on MobileCredentialPool.
            Assert.Equal(new[] { "aspnet_regiis.exe \"-ir\"", "aspnet_regiis.exe \"-ir\"" }, commands.Take(2));
            Assert.Equal(5, commands.Count(c => c.StartsWith("appcmd \"set\" \"apppool\" \"/apppool.name:\" \"MobileCredentialPool\"")));
            Assert.Contains("appcmd \"set\" \"apppool\" \"/apppool.name:\" \"MobileCredentialPool\" \"/processModel.identityType:LocalSystem\"", commands);
        }

        [Fact]
        public void SslIsEnabledAndRequired()
        {
            Assert.Equal(ActionResult.Failure, Actions.EnableSSL(_session));

            Actions.CreateWebsite(_session);
            Assert.Equal(ActionResult.Success, Actions.EnableSSL(_session));
            // The only recorded command is selfssl7, with a 3650-day validity and port 8443.
            Assert.Equal("selfssl7.exe \"/Q\" \"/T\" \"/I\" \"/S\" \"Default Web Site\" \"/V\" \"3650\" \"/P\" \"8443\"", File.ReadAllLines(_commands).Single());
            var https = XDocument.Load(_iisConfig).Descendants("binding").Single(b => (string)b.Attribute("protocol") == "https");
            Assert.Equal("*:8443:", (string)https.Attribute("bindingInformation"));
            // The hash is a certificate thumbprint: 40 uppercase hex digits.
            Assert.Matches("^[0-9A-F]{40}$", (string)https.Attribute("certificateHash"));
            Assert.Equal("Ssl", AccessFlags("Default Web Site/MobileCredential"));

            // With certificates already in the store, each run binds the one its selfssl7 added.
            for (int run = 0; run < 3; run++)
            {
                // Records the store's thumbprints before the run, so the bound hash can be shown
                // to be a newly added certificate.
                var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                store.Open(OpenFlags.ReadOnly);
                var before = store.Certificates.Cast<X509Certificate2>().Select(c => c.Thumbprint).ToList();
                store.Close();
                Actions.DeleteWebsite(_session);
                Actions.CreateWebsite(_session);
                Assert.Equal(ActionResult.Success, Actions.EnableSSL(_session));
                var hash = (string)XDocument.Load(_iisConfig).Descendants("binding").Single(b => (string)b.Attribute("protocol") == "https").Attribute("certificateHash");
                Assert.DoesNotContain(hash, before);
            }

            // RequireSSL builds its location from CA_WEBSITENAME, here giving
            // "Doors/MobileCredential".
            _session["CA_WEBSITENAME"] = "Doors";
            Assert.Equal(ActionResult.Success, Actions.RequireSSL(_session));
            Assert.Equal("Ssl", AccessFlags("Doors/MobileCredential"));
            _session["CA_WEBSITENAME"] = "Default Web Site";

            // A value of "false" makes RequireSSL set SslNegotiateCert. A value such as "yes"
            // makes it fail and leaves the flags as they were.
            _session["CA_ENABLESSL"] = "false";
            Assert.Equal(ActionResult.Success, Actions.RequireSSL(_session));
            Assert.Equal("SslNegotiateCert", AccessFlags("Default Web Site/MobileCredential"));
            _session["CA_ENABLESSL"] = "yes";
            Assert.Equal(ActionResult.Failure, Actions.RequireSSL(_session));
            Assert.Equal("SslNegotiateCert", AccessFlags("Default Web Site/MobileCredential"));

            // No certificate made: no binding, and SSL is not required.
            Actions.DeleteWebsite(_session);
            Actions.CreateWebsite(_session);
            // With CA_INSTALLDIR pointed at the temp folder, EnableSSL fails and the flags stay at
            // SslNegotiateCert.
            _session["CA_INSTALLDIR"] = Path.GetTempPath();
            Assert.Equal(ActionResult.Failure, Actions.EnableSSL(_session));
            Assert.Equal("SslNegotiateCert", AccessFlags("Default Web Site/MobileCredential"));
        }

        [Fact]
        public void InstallIisTakesTheCodesOwnErrorPathOnMono()
        {
            // InstallIIS reports success even after it logs an exception, and it records no
            // commands.
            Assert.Equal(ActionResult.Success, Actions.InstallIIS(_session));
            Assert.Contains("Exception running IIS install", File.ReadAllText(Path.Combine(Path.GetTempPath(), "GarbeniaMobileCredential.log")));
            Assert.Empty(File.ReadAllText(_commands));
        }
    }
}
