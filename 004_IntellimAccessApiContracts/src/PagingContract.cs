namespace IntellimAccess.Api.Contracts
{
    public class PagingContract : FormatContract
    {
        public PagingContract()
        { }
        private int? _start;
        private int? _pageSize;

        /// <summary>
        /// Start Record
        /// </summary>
        public int Start
        {
            // An unset or negative Start reads as 0. For example, -1 gives 0.
            get => (_start ?? 0) <= 0 ? 0 : _start.Value;
            set => _start = value;
        }

        /// <summary>
        /// Number of records to retrieve
        /// </summary>
        public int PageSize
        {
            // Defaults to 100 only when it was never set. An explicit 0 or a negative value passes
            // through.
            get => _pageSize ?? 100;
            set => _pageSize = value;
        }

        /// <summary>
        /// Sort column
        /// </summary>
        public string Sort { get; set; } 

        /// <summary>
        /// Sort direction
        /// </summary>
        public string Dir { get; set; }
        
    }
}
