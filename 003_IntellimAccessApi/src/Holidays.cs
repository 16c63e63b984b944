/*
 * Offers create, get, update and delete operations on holidays, each taking a HolidaysContract.
 * The constructor passes apiConfig to ApiBase and stores the shared credentials.
 */
using IntellimAccess.Api.Contracts;
using WebMethodResult = IntellimAccess.Api.Contracts.ApiException;

namespace IntellimAccess.Api
{
	public class Holidays : ApiBase
	{
		public Holidays(CredentialsHolder creds, IIntellimApiConfig apiConfig)
			: base(apiConfig)
		{
			_credentials = creds;
		}

		public string CreateHolidays(HolidaysContract Holidays)
		{
			// Every method here, like this one, throws ApiException with code -1, so callers get
			// no string result.
			throw new ApiException(-1, "Create Holidays not implemented");
		}

		public string GetHolidays(HolidaysContract Holidays)
		{
			throw new ApiException(-1, "Get Holidays not implemented");
		}

		public string UpdateHolidays(HolidaysContract Holidays)
		{
			throw new ApiException(-1, "Update Holidays not implemented");
		}

		public string DeleteHolidays(HolidaysContract Holidays)
		{
			throw new ApiException(-1, "Delete Holidays not implemented");
		}
	}
}
