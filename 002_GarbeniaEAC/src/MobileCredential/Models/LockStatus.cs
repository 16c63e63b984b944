namespace Garbenia.EAC.MobileCredential.Models
{
    /// <summary>
    /// Resonse from Unlock requests
    /// </summary>
    public class LockStatus
    {
        /// <servicedoc
        /// [Optional]
        /// >
        /// True if lock is in locked state
        /// </servicedoc>
        public bool? Locked { get; set; }
        /// <summary>
        /// Status message
        /// </summary>
        public string Status { get; set; }
    }
}
