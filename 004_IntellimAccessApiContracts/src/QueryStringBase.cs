namespace IntellimAccess.Api.Contracts
{
    /// <summary>
    /// Start and Limit are 0 unless set. Subclasses such as GroupQueryString supply their own
    /// defaults.
    /// </summary>
    public class QueryStringBase
    {
        public QueryStringBase()
        {

        }
		/// <summary>
		/// Start Record
		/// </summary>
		public int Start { get; set; }

		/// <summary>
		/// Number of records to retrieve
		/// </summary>
		public int Limit { get; set; }

		/// <summary>
		/// Time Zone Bias
		/// </summary>
		public int TZBias { get; set; }

		/// <summary>
		/// Direction
		/// </summary>
		public string Dir { get; set; }

		/// <summary>
		/// Sort
		/// </summary>
		public string Sort { get; set; }
	}
}
