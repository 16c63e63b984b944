/*
 * Serves as the entry object of the API client: it builds one instance of each area class (doors,
 * people, events and the rest), all sharing one CredentialCache and receiving this object, and
 * exposes them through read-only properties. Host, web root, port and SSL settings are plain
 * properties with defaults set in the constructor, while SsoConfig is read once from static
 * configuration. The generic Get, Post, Put and Delete calls each go through a fresh ApiBase.
 * SetKeepAlive runs a background thread that posts to a keep-alive endpoint at a fixed interval
 * until it is replaced.
 */
using System;
using System.Net;
using SsoHelper;


namespace IntellimAccess.Api
{
    public class IntellimAccessApi : IIntellimAccessApi, IIntellimApiConfig
    {
        /// <summary>
        /// One cache shared by every area object created in the constructor.
        /// </summary>
        private readonly CredentialCache _credentialsCache;

        private readonly Doors _doors;
        private readonly People _people;
        private readonly Events _events;
        private readonly Email _email;
        private readonly Zones _zones;
        private readonly Groups _groups;
        private readonly Behaviors _behaviors;
        private readonly Persistence _persistence;
        private readonly Peripherals _peripherals;
        private readonly IASystem _system;
        private readonly Version _version;
        private readonly Users _users;
        private readonly Customers _customers;
        private readonly Video _video;

        /// <summary>
        /// The constructor sets this to "localhost" after the area objects are created.
        /// </summary>
        public string Hostname { get; set; }

        public string WebRoot { get; set; }

        public string Port { get; set; }
        public bool UseSSL { get; set; }

        public SsoApiConfiguration SsoConfig { get; set; }

        #region Public Properties
        public Doors Doors
        {
            get { return _doors; }
        }

        public People People
        {
            get { return _people; }
        }

        public Events Events
        {
            get { return _events; }
        }

        public Email Email
        {
            get { return _email; }
        }

        public Zones Zones
        {
            get { return _zones; }
        }

        public Behaviors Behaviors
        {
            get { return _behaviors; }
        }

        public Groups Groups
        {
            get { return _groups; }
        }

        public Persistence Persistence
        {
            get { return _persistence; }
        }

        public Peripherals Peripherals
        {
            get { return _peripherals; }
        }

        public IASystem System
        {
            get { return _system; }
        }

        public Version Version
        {
            get { return _version; }
        }

        public Users Users
        {
            get { return _users; }
        }

        public Customers Customers
        {
            get { return _customers; }
        }

        public Video Video
        {
            get { return _video; }
        }

        #endregion

        /// <summary>
        /// Background thread started by SetKeepAlive; only the latest one is kept referenced.
        /// </summary>
        private System.Threading.Thread _keepAliveThread;

        /// <summary>
        /// Setting this ends the keep-alive loop; null means no keep-alive has been started.
        /// </summary>
        private System.Threading.AutoResetEvent _abortKeepAlive;
        

        /// <summary>
        /// SsoConfig is filled before the area objects are built, so it is already set when they
        /// receive this.
        /// </summary>
        public IntellimAccessApi()
        {
            SsoConfig = SsoApiConfigurationFromIAConfig();
            _credentialsCache = new CredentialCache();

            _doors = new Doors(_credentialsCache, this);
            _people = new People(_credentialsCache, this);
            _events = new Events(_credentialsCache, this);
            _email = new Email(_credentialsCache, this);
            _zones = new Zones(_credentialsCache, this);
            _behaviors = new Behaviors(_credentialsCache, this);
            _groups = new Groups(_credentialsCache, this);
            _persistence = new Persistence(_credentialsCache, this);
            _peripherals = new Peripherals(_credentialsCache, this);
            _version = new Version(_credentialsCache, this);
            _system = new IASystem(_credentialsCache, this);
            _users = new Users(_credentialsCache, this);
            _customers = new Customers(_credentialsCache, this);
            _video = new Video(_credentialsCache, this);

            //set some defaults
            Hostname = "localhost";
            WebRoot = "IntelliM";
            Port = "80";
            UseSSL = false;
        }

        /// <summary>
        /// Copies the SSO switch, client id, token URL and secret from static configuration
        /// properties into a new SsoApiConfiguration.
        /// </summary>
        private SsoApiConfiguration SsoApiConfigurationFromIAConfig()
        {
            return new SsoApiConfiguration
            {
                UseSso = Garbenia.EAC.Utilities.Configuration.IntelliMConfigurationProperties.UseSSO,
                SsoClientId = Garbenia.EAC.Utilities.Configuration.IntelliMConfigurationProperties.SSOApiClientId,
                SsoTokenUri = Garbenia.EAC.Utilities.Configuration.IntelliMConfigurationProperties.SSOApiTokenUrl,
                SsoSecret = Garbenia.EAC.Utilities.Configuration.IntelliMConfigurationProperties.SSOApiSecret
            };
        }

        /// <summary>
        /// uri must contain '?', because the text before the first '?' and the text after it are
        /// passed as separate arguments; with no '?', uriArgs[1] throws IndexOutOfRangeException.
        /// Text after a second '?' is dropped. For "base/API/EventsAPI/KeepAlive/?" the second part
        /// is an empty string.
        /// </summary>
        public string Post(string uri, string user, string pass, CookieContainer cookies, string accessToken = null)
        {
            var uriArgs = uri.Split('?');
            var apiBase = new ApiBase(this);
            return apiBase.Post(uriArgs[0], uriArgs[1], user, pass, cookies, accessToken);
        }


        /// <summary>
        /// Get and Delete pass the uri through whole, without splitting it.
        /// </summary>
        public string Get(string uri, string user, string pass, CookieContainer cookies, string accessToken = null)
        {
            var apiBase = new ApiBase(this);
            return apiBase.Get(uri, user, pass, cookies, accessToken);
        }

        public string Put(string uri, string user, string pass, CookieContainer cookies, string accessToken = null)
        {
            // Splits uri the same way as Post, so the same '?' rule applies.
            var uriArgs = uri.Split('?');
            var apiBase = new ApiBase(this);
            return apiBase.Put(uriArgs[0], uriArgs[1], user, pass, cookies, accessToken);
        }

        public string Delete(string uri, string user, string pass, CookieContainer cookies, string accessToken = null)
        {
            var apiBase = new ApiBase(this);
            return apiBase.Delete(uri, user, pass, cookies, accessToken);
        }

        /// <summary>
        /// Stops any running keep-alive first: it signals the thread, waits up to 2 seconds, then
        /// drops the references. A new background thread then starts with fresh KeepAliveData. For
        /// example, minutes of 5 gives a 300000 ms wait between posts.
        /// </summary>
        public void SetKeepAlive(string uriBase, string username, string password, int minutes)
        {
            if (_abortKeepAlive != null)
            {
                _abortKeepAlive.Set();
                _keepAliveThread.Join(2000);
                _abortKeepAlive = null;
                _keepAliveThread = null;
            }

            _abortKeepAlive = new System.Threading.AutoResetEvent(false);
            _keepAliveThread = new System.Threading.Thread(KeepAliveThread) {IsBackground = true};
            _keepAliveThread.Start(new KeepAliveData() { Credential = new Credential(username, password), UriBase = uriBase, Duration = minutes});
        }

        /// <summary>
        /// Posts once immediately, then waits Duration minutes. WaitOne returns true when
        /// _abortKeepAlive is set, which ends the loop, and false on timeout, which posts again. A
        /// Duration of 0 makes it post again without pausing. Any exception ends the thread
        /// silently, and one cookie container is reused across posts.
        /// </summary>
        public void KeepAliveThread(object data)
        {
            var keepData = data as KeepAliveData;
            try
            {
                do
                {
                    string uri = keepData.UriBase + "/API/EventsAPI/KeepAlive/?";
                    Post(uri, keepData.Credential.Username, keepData.Credential.Password, keepData.Cookies);
                } while (!_abortKeepAlive.WaitOne(keepData.Duration * 60 * 1000));
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Per-thread state for the keep-alive loop; the constructor gives each instance a new
        /// CookieContainer, keeping its session cookies apart from other callers'.
        /// </summary>
        class KeepAliveData
        {
            public KeepAliveData()
            {
                Cookies = new CookieContainer();
            }

            public string UriBase { get; set; }
            
            public Credential Credential { get; set; }
            
            public CookieContainer Cookies { get; set; }
            
            public int Duration { get; set; }
        }
    }
}
