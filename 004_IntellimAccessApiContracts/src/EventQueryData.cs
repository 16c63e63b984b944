/*
 * Event query giving a last id, a start time, a page size and an output format.
 */
using System;

namespace IntellimAccess.Api.Contracts
{
    public class EventQueryData
    {
        private int? _lastId;
        private DateTime? _start;
        private int? _pageSize;

        public int LastId
        {
            // A missing or non-positive id reads as 0, so both -5 and an unset value give 0.
            get => (_lastId ?? 0) <= 0 ? 0 : _lastId.Value;
            set => _lastId = value;
        }

        public string Format { get; set; }

        public DateTime Start
        {
            get => _start ?? DateTime.MinValue;
            set => _start = value;
        }

        public int Pagesize
        {
            // Reads 100 until set, but any value that is set, even 0, is returned as it is.
            get => _pageSize ?? 100;
            set => _pageSize = value;
        }
        
        /// <summary>
        /// Only a Format of "xml", in any case, gives text/xml; null or any other value gives
        /// application/json.
        /// </summary>
        public string ContentType => string.Equals(Format, "xml", StringComparison.CurrentCultureIgnoreCase) ? "text/xml" : "application/json";
    }
}
