/*
 * Request and response shapes for cameras and video appliances. CameraSummaryContract flattens a
 * camera with its appliance, zone, door and reader details into one row. VideoApplianceContract
 * describes an appliance and its connection settings, several of them nullable so a missing value
 * can be told apart from zero or false. The small types carry a camera and reader pair or a single
 * id.
 */
namespace IntellimAccess.Api.Contracts
{
    public class CameraSummaryContract
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string DvrUser { get; set; }
        public string DvrPass { get; set; }
        public string DvrSerial { get; set; }
        public string DvrCamera { get; set; }
        public int ApplianceId { get; set; }
        public string CustomerName { get; set; }
        public int ZoneId { get; set; }
        public string ZoneName { get; set; }
        public int ApplianceTypeId { get; set; }
        public string ApplianceName { get; set; }
        public string Address { get; set; }
        public int Port { get; set; }
        public string DoorName { get; set; }
        public string ReaderDirection { get; set; }
        public string ReaderZone { get; set; }
    }

    public class VideoApplianceContract
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string VideoUser { get; set; }
        public string Password { get; set; }
        public string Address { get; set; }
        /// <summary>
        /// UseHttps, Port, StreamPort and ApplianceTypeId stay null when not supplied, unlike
        /// ZoneId, which defaults to 0.
        /// </summary>
        public bool? UseHttps { get; set; }
        public int? Port { get; set; }
        public int? StreamPort { get; set; }
        public string SystemAlias { get; set; }
        public int ZoneId { get; set; }
        public string ZoneName { get; set; }
        public int? ApplianceTypeId { get; set; }
        public string ApplianceTypeName { get; set; }
        public string ServerType { get; set; }
    }

    /// <summary>
    /// Pairs one camera with one reader by id; both are ints, so a missing value binds as 0.
    /// </summary>
    public class CameraAssociationRequest
    {
        public int CameraId { get; set; }
        public int ReaderId { get; set; }
    }

    public class VideoApplianceTypeContract
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// Both response types wrap a single int id and differ only in the property name, which sets
    /// the JSON key.
    /// </summary>
    public class ApplianceIdResponse
    {
        public int ApplianceId { get; set; }
    }

    public class IdResponse
    {
        public int Id { get; set; }
    }
}
