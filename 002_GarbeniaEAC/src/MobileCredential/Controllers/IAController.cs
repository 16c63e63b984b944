/*
 * Forwards credential subscription changes to the access service's anonymous API: POST
 * Users/Subscribe goes to AddOrUpdateCredential, and DELETE goes to RemoveCredential. Both actions
 * serialize the incoming CredentialInfo with snake-case names as the request body.
 */
using Garbenia.EAC.AspNetJson;
using IntellimAccess.Api.Contracts;

namespace Garbenia.EAC.MobileCredential.Controllers
{
    public class IAController : MobileBaseController
    {
        [HttpAction("POST", "Users/Subscribe")]
        public string PostUsersSubscribe(CredentialInfo credInfo)
        {
            AspNetJson.WebSerializer serializer = new AspNetJson.WebSerializer();

            string strUri = UriBase + "/API/AnonymousAPI/AddOrUpdateCredential";
            string arguments = serializer.Serialize(credInfo, SerializeFormat.SnakeCase);

            Logfile.DebugFormat("PostSubscribe: {0}", strUri);
            // The cast takes the raw reply text out of the AspNetJson built by MakeRequest, with
            // no parsing or validation here.
            return (string)MakeRequest(strUri, arguments);
        }

        [HttpAction("DELETE", "Users/Subscribe")]
        public string DeleteUsersSubscribe(CredentialInfo credInfo)
        {
            AspNetJson.WebSerializer serializer = new AspNetJson.WebSerializer();

            string strUri = UriBase + "/API/AnonymousAPI/RemoveCredential";
            string arguments = serializer.Serialize(credInfo, SerializeFormat.SnakeCase);
            
            Logfile.DebugFormat("DeleteUsersSubscribe: {0}", strUri);
            return (string)MakeRequest(strUri, arguments);
        }

    }
}
