/*
 * Filters an event history query by minimum alarm value, search text, doors, people, reasons and a
 * UTC time range, with a result limit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace IntellimAccess.Api.Contracts
{
    public class EventHistoryFormData
    {
        const int MAX_EVENTS = 100;
        public EventHistoryFormData() { }

        /// <summary>
        /// Only this private constructor creates the three lists and sets Limit to 100; its
        /// username and password arguments are not used. The public constructor leaves the lists
        /// null and Limit at 0.
        /// </summary>
        [SuppressMessage("ReSharper", "UnusedParameter.Local")]
        private EventHistoryFormData(string username, string password)
        {
            DoorIds = new List<int>();
            ReasonIds = new List<int>();
            PersonIds = new List<int>();
            Limit = MAX_EVENTS;
        }

        public int MinAlarmValue { get; set; }
        public int Limit { get; set; }
        public string Search { get; set; }
        public List<int> DoorIds { get; set; }
        public List<int> PersonIds { get; set; }
        public List<int> ReasonIds { get; set; }
        public DateTime StartTimeUTC { get; set; }
        public DateTime EndTimeUTC { get; set; }
    }
}
