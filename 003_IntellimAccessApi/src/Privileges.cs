/*
 * Groups create, get, update and delete calls for privileges, each taking one PrivilegesContract
 * argument. The class shares the configuration given to ApiBase and a CredentialsHolder.
 */
using IntellimAccess.Api.Contracts;
using WebMethodResult = IntellimAccess.Api.Contracts.ApiException;

namespace IntellimAccess.Api
{
	public class Privileges : ApiBase
	{
		public Privileges(CredentialsHolder creds, IIntellimApiConfig apiConfig)
			: base(apiConfig)
		{
			// CredentialsHolder is a class, so only the reference is stored, and credentials added
			// to its dictionary later are visible here.
			_credentials = creds;
		}

		public string CreatePrivileges(PrivilegesContract Privileges)
		{
			throw new ApiException(-1, "Create Privileges not implemented");
		}

		public string GetPrivileges(PrivilegesContract Privileges)
		{
			throw new ApiException(-1, "Get Privileges not implemented");
		}

		public string UpdatePrivileges(PrivilegesContract Privileges)
		{
			throw new ApiException(-1, "Update Privileges not implemented");
		}

		public string DeletePrivileges(PrivilegesContract Privileges)
		{
			throw new ApiException(-1, "Delete Privileges not implemented");
		}
	}
}
