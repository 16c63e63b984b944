/*
 * Carries an access request for a card, given by site and card code, at a door and reader. The
 * constructor presets reader 1, a duration of 5 and unlock on grant.
 */
namespace IntellimAccess.Api.Contracts
{
    public class AccessRequestContract
    {
        public AccessRequestContract()
        {
            ReaderId = 1;
            Duration = 5;
            UnlockOnGrant = true;
        }

        public bool UnlockOnGrant { get; set; }

        public int Duration { get; set; }

        public string SiteCode { get; set; }

        public string CardCode { get; set; }

        public bool UpdatePersonIfNecessary { get; set; }

        public int? DoorId { get; set; }

        public int ReaderId { get; set; }
    }
}
