/*
 * Paged, sorted and searchable group query, optionally narrowed by id or external id.
 */
namespace IntellimAccess.Api.Contracts
{
    public class GroupQueryString : QueryStringBase
    {
        /// <summary>
        /// Defaults to the first 100 records.
        /// </summary>
        public GroupQueryString()
        {
            this.Start = 0;
            this.Limit = 100;
        }

        /// <summary>
        /// Id and ExternalId are left at their defaults.
        /// </summary>
        public GroupQueryString(
            int start,
            int limit,
            string sort,
            string dir,
            string search)
        {
            // Sets all five values directly, so a limit of 0 stays 0 rather than becoming 100.
            this.Start = start;
            this.Limit = limit;
            this.Sort = sort;
            this.Direction = dir;
            this.Search = search;
        }

        /// <summary>
        /// Another name for the base Dir, so setting either one changes both.
        /// </summary>
        public string Direction { get { return Dir; } set { Dir = value; } }

        public int Id { get; set; }

        public string ExternalId { get; set; }

        public string Search { get; set;}
    }
}
