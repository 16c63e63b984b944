/*
 * A door with its coordinates, the distance allowed around them, and whether more than one factor
 * is needed; new doors start at 10.0 and not required.
 */
namespace Garbenia.EAC.MobileCredential.Models
{
    public class DoorModel
    {
        public DoorModel()
        {
            AllowedDistance = 10.0;
            MultiFactorRequired = false;
        }

        public int Id { get; set; }
        public string Name { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public double AllowedDistance { get; set; }
        public bool MultiFactorRequired { get; set; }
    }
}
