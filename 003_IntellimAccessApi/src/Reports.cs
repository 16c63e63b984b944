/*
 * Exposes create, get, update and delete calls for reports, each taking a ReportsContract. None of
 * them returns, since each throws ApiException with code -1 and its own message.
 */
using IntellimAccess.Api.Contracts;
using WebMethodResult = IntellimAccess.Api.Contracts.ApiException;

namespace IntellimAccess.Api
{
	public class Reports : ApiBase
	{
		public Reports(CredentialsHolder creds, IIntellimApiConfig apiConfig)
			: base(apiConfig)
		{
			// Stores the caller's CredentialsHolder, where each Credentials entry keeps its own
			// CookieContainer.
			_credentials = creds;
		}

		public string CreateReports(ReportsContract Reports)
		{
			throw new ApiException(-1, "Create Reports not implemented");
		}

		public string GetReports(ReportsContract Reports)
		{
			throw new ApiException(-1, "Get Reports not implemented");
		}

		public string UpdateReports(ReportsContract Reports)
		{
			throw new ApiException(-1, "Update Reports not implemented");
		}

		public string DeleteReports(ReportsContract Reports)
		{
			throw new ApiException(-1, "Delete Reports not implemented");
		}
	}
}
