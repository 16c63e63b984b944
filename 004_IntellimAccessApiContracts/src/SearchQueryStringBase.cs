namespace IntellimAccess.Api.Contracts
{
    /// <summary>
    /// SubSearch is set to 0 explicitly, which is also the int default.
    /// </summary>
    public class SearchQueryStringBase : QueryStringBase
    {
        public SearchQueryStringBase()
        {
            SubSearch = 0;
        }
		/// <summary>
		/// Text based search
		/// </summary>
		public string TextSearch { get; set; }

		/// <summary>
		/// Sub filter set identifier
		/// </summary>
		public int SubSearch { get; set; }
    }
}
