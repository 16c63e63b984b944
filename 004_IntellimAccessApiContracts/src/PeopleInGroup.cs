/*
 * Summary of a person listed as a group member.
 */
namespace IntellimAccess.Api.Contracts
{
    public class PeopleInGroup
    {
        public int Id { get; set; }
        public string ExternalId { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string MiddleName { get; set; }

        public PeopleInGroup()
        { }

        /// <summary>
        /// A null source leaves every property at its default; MiddleName takes the source's middle
        /// initial.
        /// </summary>
        public PeopleInGroup(PersonSummaryItem o)
        {
            if(o == null)
                return;
            this.Id = o.Id;
            this.ExternalId = o.ExternalId;
            this.FirstName = o.FirstName;
            this.MiddleName = o.MiddleInitial;
            this.LastName = o.LastName;
        }
    }
}
