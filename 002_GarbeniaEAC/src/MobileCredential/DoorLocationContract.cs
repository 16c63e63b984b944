/*
 * Request bodies that pair a mobile credential with a button id, and a door id with optional
 * coordinates.
 */
using System.Web;

namespace Garbenia.EAC.MobileCredential
{
    public class ButtonRequestContract : MobileCustomCredential
    {
        public int? ButtonId { get; set; }
    }

    public class DoorLocactionContract
    {
        public int DoorId { get; set; }
        public double? Longitude { get; set; }
        public double? Latitude { get; set; }
    }
}
