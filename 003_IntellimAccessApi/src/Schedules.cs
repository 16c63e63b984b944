/*
 * Provides create, get, update and delete operations on schedules through SchedulesContract
 * arguments, built on ApiBase with the given configuration.
 */
using IntellimAccess.Api.Contracts;
using WebMethodResult = IntellimAccess.Api.Contracts.ApiException;

namespace IntellimAccess.Api
{
	public class Schedules : ApiBase
	{
		public Schedules(CredentialsHolder creds, IIntellimApiConfig apiConfig)
			: base(apiConfig)
		{
			_credentials = creds;
		}

		public string CreateSchedules(SchedulesContract Schedules)
		{
			// Like the other three methods here, this throws ApiException with error code -1
			// rather than returning a string, so callers should expect that exception.
			throw new ApiException(-1, "Create Schedules not implemented");
		}

		public string GetSchedules(SchedulesContract Schedules)
		{
			throw new ApiException(-1, "Get Schedules not implemented");
		}

		public string UpdateSchedules(SchedulesContract Schedules)
		{
			throw new ApiException(-1, "Update Schedules not implemented");
		}

		public string DeleteSchedules(SchedulesContract Schedules)
		{
			throw new ApiException(-1, "Delete Schedules not implemented");
		}
	}
}
