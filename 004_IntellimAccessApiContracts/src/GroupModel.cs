/*
 * Describes a group to create or change. It names the people to put into it or leave out of it, by
 * internal id or by external id, and has an optional zone.
 */
using System.Collections.Generic;

namespace IntellimAccess.Api.Contracts
{
    /// <summary>
    /// Input model for CreateGroup
    /// </summary>
    public class GroupModel
    {
        /// <summary>
        /// Instantiate GroupModel and create new lists
        /// </summary>
        public GroupModel()
        {
            PeopleInGroup = new List<int>();
            PeopleNotInGroup = new List<int>();
            PeopleExtIdInGroup = new List<string>();
            PeopleExtIdNotInGroup = new List<string>();
        }

        /// <summary>
        /// Chains to the parameterless constructor first, so all four lists exist before Id is set.
        /// </summary>
        public GroupModel(int id) : this()
        {
            Id = id;
        }

        /// <summary>
        /// Nullable, so the parameterless constructor leaves a new group without an id.
        /// </summary>
        public int? Id { get; set; }

        public string ExternalId { get; set; }

        public string Name { get; set; }

        public List<int> PeopleInGroup { get; set; }

        public List<int> PeopleNotInGroup { get; set; }

        public List<string> PeopleExtIdInGroup { get; set; }

        public List<string> PeopleExtIdNotInGroup { get; set; }

        public int? ZoneId { get; set; }
    }
}
