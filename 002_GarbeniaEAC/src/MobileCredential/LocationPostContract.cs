using System.ComponentModel.DataAnnotations;
using System.Web;

namespace Garbenia.EAC.MobileCredential
{
    /// <summary>
    /// Data to send in calls to Validate
    /// </summary>
    public class LocationPostContract : MobileCustomCredential
    {
        /// <servicedoc
        /// [Required]
        /// >
        /// Latitude for what the location is sharing
        /// </servicedoc>
        public double? Latitude { get; set; }
        /// <servicedoc
        /// [Required]
        /// >
        /// Longitude for what the location is sharing
        /// </servicedoc>
        public double? Longitude { get; set; }
    }
}
