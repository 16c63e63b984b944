/*
 * People query with paging and sorting from QueryStringBase, narrowed by id, external id, email,
 * site and card codes, text search or sub-search.
 */
using System.Diagnostics.CodeAnalysis;

namespace IntellimAccess.Api.Contracts
{
    [SuppressMessage("ReSharper", "PreferConcreteValueOverDefault")]
    public class PeopleQueryString : QueryStringBase
    {
        public PeopleQueryString()
        { }

        /// <summary>
        /// Looks up one person, leaving Start and Limit at 0.
        /// </summary>
        public PeopleQueryString(int id, string externalId)
        {
            Id = id;
            ExternalId = externalId;
        }

        public PeopleQueryString(
            int start,
            int limit,
            string sort,
            string dir)
        {
            Start = start;
            Limit = limit;
            Sort = sort;
            Direction = dir;
        }

        /// <summary>
        /// Reads and writes the base Dir, so the two always agree.
        /// </summary>
        public string Direction { get { return Dir; } set { Dir = value; } }

        /// <summary>
        /// Nullable, unlike SiteCode and CardCode, which read 0 when not given.
        /// </summary>
        public int? Id { get; set; }

        public string ExternalId { get; set; }

        public string EmailAddress { get; set; }

        public int SiteCode { get; set; }

        public int CardCode { get; set; }

        public string TextSearch { get; set; }

        public int SubSearch { get; set; }
    }
}
