/*
 * Asks for one image of a person, with image 1 as the default.
 */
namespace IntellimAccess.Api.Contracts
{
    public class PersonImageQueryString
    {
        public int Id { get; set; }
        public int ImageNumber { get; set; } = 1;
    }
}
