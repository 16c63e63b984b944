/*
 * Display-named id and name pair with a numeric alarm level.
 */
namespace IntellimAccess.Api.Contracts
{
    public class EventAlarmLevelContract : DisplayNameContract
    {

        public int Level { get; set; }
    }
}
