/*
 * Form data holding one integer id, set directly or through the constructor.
 */
namespace IntellimAccess.Api.Contracts
{
    public class IdFormData
    {
        public IdFormData(int id)
        {
            Id = id;
        }

        public IdFormData()
        { }

        public int Id { get; set; }
    }
}
