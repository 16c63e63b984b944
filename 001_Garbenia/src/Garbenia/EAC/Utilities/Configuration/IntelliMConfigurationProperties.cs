/*
 * Each property reads its appSettings key on every get and keeps no state of its own.
 */
using System.Configuration;

namespace Garbenia.EAC.Utilities.Configuration
{
    /// <summary>
    /// Settings read from the application's appSettings; a missing or unreadable value gives the
    /// default.
    /// </summary>
    public static class IntelliMConfigurationProperties
    {
        public static bool UseSSO
        {
            // Gives false when the key is missing or the text is neither "true" nor "false":
            // TryParse fails and the && short-circuits. Case is ignored, so "True" gives true.
            get { return bool.TryParse(ConfigurationManager.AppSettings["UseSSO"], out bool value) && value; }
        }

        public static string SSOApiClientId
        {
            // Gives null when the key is absent. The other string settings behave the same way.
            get { return ConfigurationManager.AppSettings["SSOApiClientId"]; }
        }

        public static string SSOApiTokenUrl
        {
            get { return ConfigurationManager.AppSettings["SSOApiTokenUrl"]; }
        }

        public static string SSOApiSecret
        {
            get { return ConfigurationManager.AppSettings["SSOApiSecret"]; }
        }

        public static int CredentialCachePruneIntervalInSeconds
        {
            // A missing, blank or non-integer value gives 3600. Text such as "0" or "-5" parses
            // and is returned unchanged.
            get { return int.TryParse(ConfigurationManager.AppSettings["CredentialCachePruneIntervalInSeconds"], out int value) ? value : 3600; }
        }
    }
}
