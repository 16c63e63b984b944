/*
 * Wraps the customer endpoints of PeopleAPI and the logo endpoint of UserImageAPI. Every method
 * follows the same sequence: build the URI, call SetCredentials, look up the cached entry for the
 * same creds, then call Get, Post or PostReturnBytes with that entry's username, password, cookies
 * and token. The read methods deserialize an ExtJs container and return an empty list when its
 * Data is null. Create and delete send the whole customer as JSON and return the response text
 * unparsed. Every failure is logged together with its timing and then rethrown unchanged.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Garbenia.EAC.Utilities.Log;
using Garbenia.EAC.WebSerializer;
using IntellimAccess.Api.Contracts;

// ReSharper disable once CheckNamespace
namespace IntellimAccess.Api
{
    public class Customers : ApiBase
    {
        public Customers(CredentialCache creds, IIntellimApiConfig apiConfig) : base(creds, apiConfig) { }

        /// <summary>
        /// The whole CustomerDetailItem becomes the JSON body. That body, customer data included,
        /// is written to the debug log, and the server's response string is returned without
        /// parsing.
        /// </summary>
        public string CreateCustomer(IntellimAccessCredentials creds, CustomerDetailItem customer)
        {
            Log.Notes(MethodBase.GetCurrentMethod().Name + "()");
            var time = DateTime.UtcNow;

            try
            {
                var uri = UriBase + "/API/PeopleAPI/CreateCustomer";
                var body = Serializer.Serialize(customer, SerializeFormat.Json);
                // SetCredentials runs before CredentialCache is indexed with the same creds, an
                // order that every method in this class keeps.
                SetCredentials(creds);
                Log.Debug("CreateCustomer: '" + uri + "', '" + body + "'");
                var credentials = CredentialCache[creds];
                var data = Post(uri, body, credentials.Username, credentials.Password, credentials.Cookies, credentials.Token);

                LogTiming(time);
                return data;
            }
            catch (Exception ex)
            {
                Log.Error("Error in " + MethodBase.GetCurrentMethod().Name + "()", ex);
                LogTiming(time);
                throw;
            }
        }

        /// <summary>
        /// Returns the customers that the server lists for the current user. A response whose Data
        /// is null yields an empty list rather than null, so callers can iterate over the result
        /// without a check.
        /// </summary>
        public List<CustomerItem> GetCustomers(IntellimAccessCredentials creds)
        {
            Log.Notes(MethodBase.GetCurrentMethod().Name + "()");
            var time = DateTime.UtcNow;

            try
            {
                var uri = UriBase + "/API/PeopleAPI/GetCustomersForUser";

                SetCredentials(creds);
                Log.Debug("GetCustomers: '" + uri + "'");

                var credentials = CredentialCache[creds];
                var results = Get(uri, credentials.Username, credentials.Password, credentials.Cookies, credentials.Token);

                var customers = Serializer.Deserialize<ExtJsContainer<List<CustomerItem>>>(results);

                var retVal = new List<CustomerItem>();
                if (customers.Data != null)
                    retVal.AddRange(customers.Data);

                LogTiming(time);
                return retVal;
            }
            catch (Exception ex)
            {
                Log.Error("Error in " + MethodBase.GetCurrentMethod().Name + "()", ex);
                LogTiming(time);
                throw;
            }
        }

        /// <summary>
        /// Although it returns a list, this fetches a single customer. The id goes out as a
        /// CustomerId query parameter on a GET, and the result holds one item, or none when the
        /// response has no Data.
        /// </summary>
        public List<CustomerDetailItem> GetCustomersDetails(IntellimAccessCredentials creds, string customerId)
        {
            Log.Notes(MethodBase.GetCurrentMethod().Name + "()");
            var time = DateTime.UtcNow;

            try
            {
                var uri = UriBase + "/API/PeopleAPI/GetCustomerDetails";
                var arguments = string.Empty;
                AddArgument(ref arguments, "CustomerId", customerId);
                uri += "?" + arguments;

                SetCredentials(creds);
                Log.Debug("GetCustomerDetails: '" + uri + "'");

                var credentials = CredentialCache[creds];
                var results = Get(uri, credentials.Username, credentials.Password, credentials.Cookies, credentials.Token);

                var customers = Serializer.Deserialize<ExtJsContainer<CustomerDetailItem>>(results);

                var retVal = new List<CustomerDetailItem>();
                if (customers.Data != null)
                    retVal.Add(customers.Data);

                LogTiming(time);
                return retVal;
            }
            catch (Exception ex)
            {
                Log.Error("Error in " + MethodBase.GetCurrentMethod().Name + "()", ex);
                LogTiming(time);
                throw;
            }
        }

        /// <summary>
        /// Sends a POST with an empty body and no customer id, so the request carries only the
        /// cached credentials. The raw bytes of the response are returned without decoding.
        /// </summary>
        public byte[] GetLogo(IntellimAccessCredentials creds)
        {
            Log.Notes(MethodBase.GetCurrentMethod().Name + "()");
            var time = DateTime.UtcNow;

            try
            {
                var uri = UriBase + "/API/UserImageAPI/GetCustomerLogo";

                SetCredentials(creds);
                Log.Debug("GetLogo: '" + uri + "'");
                
                var credentials = CredentialCache[creds];
                var data = PostReturnBytes(uri, string.Empty, credentials.Username, credentials.Password, credentials.Cookies, credentials.Token);

                LogTiming(time);
                return data;
            }
            catch (Exception ex)
            {
                Log.Error("Error in " + MethodBase.GetCurrentMethod().Name + "()", ex);
                LogTiming(time);
                throw;
            }
        }

        /// <summary>
        /// As in CreateCustomer, the full customer object is serialized as the body, not just its
        /// id. That body is logged at debug level, and the raw response string is returned.
        /// </summary>
        public string DeleteCustomer(IntellimAccessCredentials creds, CustomerDetailItem customer)
        {
            Log.Notes(MethodBase.GetCurrentMethod().Name + "()");
            var time = DateTime.UtcNow;

            try
            {
                var uri = UriBase + "/API/PeopleAPI/DeleteCustomer";
                var body = Serializer.Serialize(customer, SerializeFormat.Json);
                SetCredentials(creds);
                Log.Debug("DeleteCustomer: '" + uri + "', '" + body + "'");
                var credentials = CredentialCache[creds];
                var data = Post(uri, body, credentials.Username, credentials.Password, credentials.Cookies, credentials.Token);

                LogTiming(time);
                return data;
            }
            catch (Exception ex)
            {
                Log.Error("Error in " + MethodBase.GetCurrentMethod().Name + "()", ex);
                LogTiming(time);
                throw;
            }
        }
    }
}
