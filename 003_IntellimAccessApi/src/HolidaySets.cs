/*
 * Exposes create, get, update and delete calls for holiday sets, each taking a
 * HolidaySetsContract. All four throw ApiException with code -1 instead of returning a string.
 */
using IntellimAccess.Api.Contracts;
using WebMethodResult = IntellimAccess.Api.Contracts.ApiException;

namespace IntellimAccess.Api
{
	public class HolidaySets : ApiBase
	{
		public HolidaySets(CredentialsHolder creds, IIntellimApiConfig apiConfig)
			: base(apiConfig)
		{
			// Keeps the shared CredentialsHolder, whose dictionary maps a key to per-user
			// Credentials and their own cookies.
			_credentials = creds;
		}

		public string CreateHolidaySets(HolidaySetsContract HolidaySets)
		{
			throw new ApiException(-1, "Create HolidaySets not implemented");
		}

		public string GetHolidaySets(HolidaySetsContract HolidaySets)
		{
			throw new ApiException(-1, "Get HolidaySets not implemented");
		}

		public string UpdateHolidaySets(HolidaySetsContract HolidaySets)
		{
			throw new ApiException(-1, "Update HolidaySets not implemented");
		}

		public string DeleteHolidaySets(HolidaySetsContract HolidaySets)
		{
			throw new ApiException(-1, "Delete HolidaySets not implemented");
		}
	}
}
