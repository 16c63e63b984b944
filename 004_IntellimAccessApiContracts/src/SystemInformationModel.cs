/*
 * Holds refresh rates, a key-up delay, an export flag and capability flags. SystemInformationModel
 * extends PersonIdRole, so one object carries the caller's id, role and integrator flag together
 * with the system version, system id, refresh rates and capabilities; IACapabilities is also
 * reused by MCVersionResponse.
 */
using IntellimAccess.Api.Contracts.Mirror;

namespace IntellimAccess.Api.Contracts
{
    public class RefreshRatesModel
    {
        /// <summary>
        /// Rates are strings; no unit is set and nothing here parses them.
        /// </summary>
        public string DoorStatusRefreshRate { get; set; }
        public string EventRefreshRate { get; set; }
        public string ClientSideActionRefreshRate { get; set; }
    }

    public class TimeOutModel
    {
        public TimeOutModel() { }
        /// <summary>
        /// Defaults to 500 milliseconds unless set.
        /// </summary>
        public int KeyupDeleyInMilliseconds { get; set; } = 500;
    }

    public class ReportExportModel
    {
        public ReportExportModel()
        {
        }

        public bool AllowCSVExport { get; set; }
    }
    public class IACapabilities
    {
        public IACapabilities() {}

        public bool SupportsNotifications { get; set; }
        public bool SupportsMCNotificationSubscription { get; set; }
        public bool SupportsGeoLocation { get; set; }
        public bool SupportsMCMFA { get; set; }
        public bool SupportsVirtualButtons { get; set; }
        public bool SupportsMCLockStatus { get; set; }
    }
    /// <summary>
    /// RefreshRates and Capabilities are not created, so they stay null until assigned; the base
    /// constructor sets Id to 0, Role to empty and IsIntegrator to false.
    /// </summary>
    public class SystemInformationModel : PersonIdRole
    {
        public string Version { get; set; }
        public string SystemId { get; set; }

        public RefreshRatesModel RefreshRates { get; set; }
        public IACapabilities Capabilities { get; set; }
    }
}
