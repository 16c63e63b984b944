/*
 * Raises an alarm on an event, with an optional severity.
 */
namespace IntellimAccess.Api.Contracts
{
    public class RaiseAlarmFormData
    {
        public RaiseAlarmFormData() { }
        public int EventId { get; set; }
        public int? Severity { get; set; }

    }
}
