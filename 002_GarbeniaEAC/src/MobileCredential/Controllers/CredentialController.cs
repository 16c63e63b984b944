/*
 * Exposes the mobile credential HTTP actions. Most actions first check the caller's device id,
 * credential and credential type, then build a form-encoded argument string and post it to a
 * CustomCredential handler under the base controller's UriBase. The validation helpers return null
 * when a request passes and a ready JSON error otherwise, so those actions use the same "if not
 * null, return it" step before any network work. Replies are either passed through as raw text by
 * MakeRequest, or deserialized from the camel-case ExtJs container and rewrapped as an ApiResponse
 * by CreateApiResponse. Version, logo, lock status and door location add their own shaping.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Mvc;
using IntellimAccess.Api;
using System.Net;
using Garbenia.EAC.MobileCredential.Models;
using IntellimAccess.Api.Contracts;
using Garbenia.EAC.AspNetJson;
using System.Reflection;
using System.Globalization;

namespace Garbenia.EAC.MobileCredential.Controllers
{
    public class CredentialController : MobileBaseController
    {
        /// <summary>
        /// Returns the fixed text OK without contacting the access service, so a successful call
        /// only shows that this application is answering.
        /// </summary>
        [HttpAction]
        [Heartbeat(60)]
        public string Heartbeat()
        {
            return "OK";
        }

        [HttpAction("GET", "Version")]
        public Garbenia.EAC.AspNetJson.AspNetJson GetVersion()
        {
            System.Version version = Assembly.GetExecutingAssembly().GetName().Version;
            string versionString = string.Format("{0}.{1}.{2}.{3}",
                version.Major.ToString(CultureInfo.InvariantCulture),
                version.Minor.ToString(CultureInfo.InvariantCulture),
                version.Build.ToString(CultureInfo.InvariantCulture),
                version.Revision.ToString(CultureInfo.InvariantCulture));

            MCVersionResponse versionResponse = new MCVersionResponse()
                                                {
                                                    Version = versionString,
                                                };

            // A failure to reach or read the access service is swallowed. The reply then still
            // carries only Version, with the Ia fields left unset.
            try
            {
                SystemInformationModel iaSystemInfo = GetIaSystemInfo();
                versionResponse.IaCapabilities = iaSystemInfo.Capabilities;
                versionResponse.IaVersion = iaSystemInfo.Version;
                versionResponse.IaSystemId = iaSystemInfo.SystemId;
            }
            catch (Exception) // ignored
            {
            }


            // Success is true with error code 0 whether or not the system information was
            // obtained.
            ApiResponse<MCVersionResponse> response = new ApiResponse<MCVersionResponse>(true, 0, null, versionResponse);
            return new AspNetJson.AspNetJson(response);
        }

        /// <summary>
        /// Posts an empty argument string to the system information handler and returns the Data
        /// part of the camel-case reply. Nothing is caught here, so transport or parse exceptions
        /// reach GetVersion.
        /// </summary>
        private SystemInformationModel GetIaSystemInfo()
        {
            string strUri = string.Format("{0}/CustomCredential/GetSystemInformation.ashx", UriBase);
            Logfile.DebugFormat("GetSystemInformation: {0}", strUri);

            ExtJsContainer<SystemInformationModel> data = PerformIaRequest<SystemInformationModel>(strUri, "");
            return data.Data;
        }

        /// <summary>
        /// The credential is sent as TempCredential here, whereas the other handlers receive it as
        /// Credential. The service's reply is passed through unchanged.
        /// </summary>
        [HttpAction("GET", "Register")]
        public Garbenia.EAC.AspNetJson.AspNetJson RegisterCredential(MobileCustomCredential form)
        {
            Garbenia.EAC.AspNetJson.AspNetJson isValidCredential = ValidateCredentials(form);
            if (isValidCredential != null)
            {
                return isValidCredential;
            }
            
            string strUri = string.Format("{0}/CustomCredential/RegisterCustomCredential.ashx", UriBase);
            string arguments = string.Format("DeviceId={0}&TempCredential={1}&CredentialType={2}", UrlArg(form.DeviceId), UrlArg(form.Credential), UrlArg(form.CredentialType));
            Logfile.DebugFormat("RegisterCustomCredential: {0}", strUri);

            return MakeRequest(strUri, arguments);
        }

        [HttpAction("GET", "Doors")]
        public Garbenia.EAC.AspNetJson.AspNetJson GetDoorNames(MobileCustomCredential form)
        {
            Garbenia.EAC.AspNetJson.AspNetJson isValidCredential = ValidateCredentials(form);
            if (isValidCredential != null)
            {
                return isValidCredential;
            }
            
            string strUri = string.Format("{0}/CustomCredential/GetDoors.ashx", UriBase);
            string arguments = string.Format("DeviceId={0}&Credential={1}&CredentialType={2}", UrlArg(form.DeviceId), UrlArg(form.Credential), UrlArg(form.CredentialType));
            Logfile.DebugFormat("GetDoorNames: {0}", strUri);

            if (string.IsNullOrEmpty(form.DeviceId))
                return new AspNetJson.AspNetJson(new ExtJsContainer<string>
                                                 {
                                                     Success = true,
                                                     Data = "false",
                                                     ErrorList = "No DeviceId supplied"
                                                 });

            if (string.IsNullOrEmpty(form.Credential))
                return new AspNetJson.AspNetJson(new ExtJsContainer<string>
                                                 {
                                                     Success = true,
                                                     Data = "false",
                                                     ErrorList = "No Credential supplied"
                                                 });

            // The reply is read as an array of DoorModel and rewrapped; CreateApiResponse sets the
            // error codes used when that fails.
            return CreateApiResponse<DoorModel[]>(strUri, arguments);
        }

        [HttpAction("GET", "Access")]
        public Garbenia.EAC.AspNetJson.AspNetJson RequestAccess(AccessRequestContract form)
        {
            // The coordinates are logged before any validation, so they appear in the log even for
            // rejected requests.
            Logfile.DebugFormat("RequestAccess Latitude {0}, Longitude {1}", form.Latitude, form.Longitude);
            
            Garbenia.EAC.AspNetJson.AspNetJson isValidCredential = ValidateCredentials(form);
            if (isValidCredential != null)
            {
                return isValidCredential;
            }
            
            string strUri = string.Format("{0}/CustomCredential/RequestAccess.ashx", UriBase);
            string arguments = string.Format("DeviceId={0}&Credential={1}&CredentialType={2}", UrlArg(form.DeviceId), UrlArg(form.Credential), UrlArg(form.CredentialType));
            // A missing door id is reported in the ExtJs shape (Success true, Data "false"), not
            // in the ApiResponse shape that ValidateCredentials uses.
            if (!form.DoorId.HasValue)
                return new AspNetJson.AspNetJson(new ExtJsContainer<string>
                                                 {
                                                     Success = true,
                                                     Data = "false",
                                                     ErrorList = "No Door Id supplied"
                                                 });

            // DoorId has a value at this point, so for door 5 this appends "&doorId=5". The next
            // two values are appended through ToString without URL encoding, while latitude and
            // longitude go through UrlArg, so a null coordinate is sent as an empty value.
            arguments += "&doorId=" + form.DoorId.ToString();
            arguments += "&unlockOnGrant=" + form.UnlockOnGrant.ToString();
            arguments += "&directionIn=" + form.DirectionIn.ToString();
            // duration is always sent as -1.
            arguments += "&duration=-1";
            arguments += "&latitude=" + UrlArg(form.Latitude);
            arguments += "&longitude=" + UrlArg(form.Longitude);

            Logfile.DebugFormat("RequestAccess: {0}", strUri);
            return MakeRequest(strUri, arguments);
        }

        /// <summary>
        /// Unlike the JSON actions, a credential failure or an empty download both give a bare 400
        /// status here.
        /// </summary>
        [HttpAction("GET", "CustomerLogo")]
        public ActionResult GetCustomerLogo(AccessRequestContract form)
        {
            Garbenia.EAC.AspNetJson.AspNetJson isValidCredential = ValidateCredentials(form);
            if (isValidCredential != null)
            {
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest);
            }

            string strUri = string.Format("{0}/CustomCredential/GetCustomerLogo.ashx", UriBase);
            string arguments = string.Format("DeviceId={0}&Credential={1}&CredentialType={2}", UrlArg(form.DeviceId), UrlArg(form.Credential), UrlArg(form.CredentialType));
            Logfile.DebugFormat("GetCustomerLogo: {0}", strUri);

            // A fresh cookie container is used for each call, so no cookies carry over between
            // requests.
            CookieContainer container = new CookieContainer();
            byte[] bytes;
            Http.HttpPostReturnBytes(strUri, arguments, container, out bytes);
            Logfile.DebugFormat("Response: {0}", bytes == null ? 0 : bytes.Length);

            // The bytes are returned as they came, labelled image/jpg; their actual format is not
            // checked.
            if (bytes != null)
            {
                return new FileContentResult(bytes, "image/jpg");
            }

            return new HttpStatusCodeResult(HttpStatusCode.BadRequest);
        }

        [HttpAction("GET", "Status")]
        public Garbenia.EAC.AspNetJson.AspNetJson GetDoorLockStatus(AccessRequestContract form)
        {
            Garbenia.EAC.AspNetJson.AspNetJson isValidCredential = ValidateCredentials(form);
            if (isValidCredential != null)
            {
                return isValidCredential;
            }
            
            string strUri = string.Format("{0}/CustomCredential/GetDoorStatus.ashx", UriBase);
            // The device id key is lower-case here. DoorId goes through UrlArg, so a null id would
            // become an empty value, but the door check below stops that before any request is
            // sent.
            string arguments = string.Format("deviceId={0}&Credential={1}&CredentialType={2}&DoorId={3}", UrlArg(form.DeviceId), UrlArg(form.Credential), UrlArg(form.CredentialType), UrlArg(form.DoorId));
            arguments += "&latitude=" + UrlArg(form.Latitude);
            arguments += "&longitude=" + UrlArg(form.Longitude);

            Logfile.DebugFormat("GetDoorStatus{0}", strUri);

            // After credential validation, this rejects a missing DoorId or one of zero or below.
            Garbenia.EAC.AspNetJson.AspNetJson isValidDoorRequest = ValidateDoorRequest(form);
            if (isValidDoorRequest != null)
            {
                return isValidDoorRequest;
            }

            Logfile.DebugFormat("GetDoors: '{0}'", strUri);

            try
            {
                AspNetJson.AspNetJson response = MakeRequest(strUri, arguments);
                // Any failure to reinterpret the reply, including a reply whose Data is null,
                // falls to the inner catch and returns the service's raw text.
                try
                {
                    // The (string) cast takes the reply text back out of the AspNetJson, and that
                    // text is parsed as a camel-case ExtJs container holding a DoorStatusContract.
                    ExtJsContainer<DoorStatusContract> iaResponse = new AspNetJson.WebSerializer().Deserialize<ExtJsContainer<DoorStatusContract>>((string)response, SerializeFormat.CamelCase);

                    Models.LockStatus result = new Models.LockStatus();

                    bool lockStatus;
                    // Boolean.TryParse accepts "true" or "False" in any letter case, with
                    // surrounding white space. Any other text, or null, leaves Locked untouched.
                    if (Boolean.TryParse(iaResponse.Data.LockStatus, out lockStatus))
                    {
                        result.Locked = lockStatus;
                    }
                    result.Status = iaResponse.Data.DoorStatus;

                    // The service's own Success and ErrorList are not read, so the rewrapped reply
                    // carries success with code 0.
                    return CreateApiResponse(result);
                }
                catch (Exception)
                {
                    return response; // since it's already serialized, pass it through
                }
            }
            catch (Exception)
            {
                // Reached only when MakeRequest itself throws, for example when the post fails.
                // The reply then wraps the plain message rather than an ApiResponse.
                return new AspNetJson.AspNetJson("IA Query Failed");
            }
        } 

        [HttpAction("GET", "Buttons")]
        public Garbenia.EAC.AspNetJson.AspNetJson GetVirtualButtons(MobileCustomCredential form)
        {
            Garbenia.EAC.AspNetJson.AspNetJson isValidCredential = ValidateCredentials(form);
            if (isValidCredential != null)
            {
                return isValidCredential;
            }
            
            string strUri = string.Format("{0}/CustomCredential/GetVirtualButtons.ashx", UriBase);
            string arguments = string.Format("DeviceId={0}&Credential={1}&CredentialType={2}", UrlArg(form.DeviceId), UrlArg(form.Credential), UrlArg(form.CredentialType));
            Logfile.DebugFormat("GetVirtualButtons: {0}", strUri);

            if (string.IsNullOrEmpty(form.DeviceId))
                return new AspNetJson.AspNetJson(new ExtJsContainer<string>
                                                 {
                                                     Success = true,
                                                     Data = "false",
                                                     ErrorList = "No DeviceId supplied"
                                                 });

            if (string.IsNullOrEmpty(form.Credential))
                return new AspNetJson.AspNetJson(new ExtJsContainer<string>
                                                 {
                                                     Success = true,
                                                     Data = "false",
                                                     ErrorList = "No Credential supplied"
                                                 });

            return CreateApiResponse<VirtualButtonModel[]>(strUri, arguments);
        }

        [HttpAction("POST", "Buttons")]
        public Garbenia.EAC.AspNetJson.AspNetJson PostVirtualButtons(ButtonRequestContract form)
        {
            Garbenia.EAC.AspNetJson.AspNetJson isValidCredential = ValidateCredentials(form);
            if (isValidCredential != null)
            {
                return isValidCredential;
            }
            
            string strUri = string.Format("{0}/CustomCredential/SendVirtualButtonEvent.ashx", UriBase);
            string arguments = string.Format("DeviceId={0}&Credential={1}&CredentialType={2}", UrlArg(form.DeviceId), UrlArg(form.Credential), UrlArg(form.CredentialType));

            // A missing ButtonId gives an ApiResponse with success false and code -1, the same
            // code ValidateCredentials uses for a missing device id.
            if (!form.ButtonId.HasValue)
                return new AspNetJson.AspNetJson(new ApiResponse<VirtualButtonResponse>(false,
                                                                                -1,
                                                                                "Invalid Button Id",
                                                                                null));

            // The button id is sent under the key vbid, and the service's reply is passed through
            // unchanged.
            arguments += "&vbid=" + form.ButtonId.ToString();

            Logfile.DebugFormat("VirtualButtonEvent: {0}", strUri);

            return MakeRequest(strUri, arguments);
        }


        [HttpAction("POST", "Location")]
        public Garbenia.EAC.AspNetJson.AspNetJson PostLocation(LocationPostContract form)
        {
            Garbenia.EAC.AspNetJson.AspNetJson isValidCredential = ValidateCredentials(form);
            if (isValidCredential != null)
            {
                return isValidCredential;
            }

            // Both coordinates must be present; if either is missing the code is -1.
            if (!form.Longitude.HasValue || !form.Latitude.HasValue)
                return new AspNetJson.AspNetJson(new ApiResponse<string>(false,
                                                                                -1,
                                                                                "Latitude and Longitude required",
                                                                                null));

            // The reply is built here without contacting the access service, and the coordinates
            // are neither stored nor forwarded by this method.
            return new AspNetJson.AspNetJson(new ApiResponse<string>(true,
                                                                    0,
                                                                    "Location posted",
                                                                    null));


        }

        [HttpAction("GET", "MultiFactorRequired")]
        public Garbenia.EAC.AspNetJson.AspNetJson GetIsMultiFactorRequired(AccessRequestContract form)
        {
            Garbenia.EAC.AspNetJson.AspNetJson isValidCredential = ValidateCredentials(form);
            // Always true once the credentials pass; otherwise the credential error itself is
            // returned.
            bool isMultiFactorApp = true;
            return isValidCredential == null ? new AspNetJson.AspNetJson(isMultiFactorApp) : isValidCredential; 
        }

        [HttpAction("GET", "Location")]
        public Garbenia.EAC.AspNetJson.AspNetJson GetDoorLocation(AccessRequestContract form)
        {
            Garbenia.EAC.AspNetJson.AspNetJson isValidCredential = ValidateCredentials(form);
            if (isValidCredential != null)
            {
                return isValidCredential;
            }

            // Because ValidateCredentials has already passed for the same form, only the door id
            // check in ValidateDoorRequest can still fire here.
            Garbenia.EAC.AspNetJson.AspNetJson isValidDoorRequest = ValidateDoorRequest(form);
            if (isValidDoorRequest != null)
            {
                return isValidDoorRequest;
            }

            // A null DoorId cannot reach this call, because ValidateDoorRequest rejects it.
            DoorLocactionContract dlContract = GetDoorLocationByDoorId(form.DoorId);
            return new AspNetJson.AspNetJson(dlContract);
        }

        #region Private Methods

        /// <summary>
        /// Convert.ToString turns null into an empty string, so a missing value gives "key=" rather
        /// than an exception; for example "a b&amp;c" becomes "a+b%26c".
        /// </summary>
        private static string UrlArg(object value)
        {
            return HttpUtility.UrlEncode(Convert.ToString(value));
        }

        /// <summary>
        /// Copies the service's Success, ErrorList and Data into an ApiResponse with code 0. -100
        /// marks a Newtonsoft JsonReaderException, and -101 marks any other failure such as the
        /// post throwing; both carry the exception message and default(T). The specific catch must
        /// stay before the general one.
        /// </summary>
        private AspNetJson.AspNetJson CreateApiResponse<T>(string uri, string arguments)
        {
            ApiResponse<T> apiResponse;
            try
            {
                ExtJsContainer<T> data = PerformIaRequest<T>(uri, arguments);
                apiResponse = new ApiResponse<T>(data.Success, 0, data.ErrorList, data.Data);
            }
            catch (Newtonsoft.Json.JsonReaderException ex)
            {
                apiResponse = new ApiResponse<T>(false, -100, ex.Message, default(T));
                Logfile.ErrorFormat("Response: {0}", ex);
            }
            catch (Exception ex)
            {
                apiResponse = new ApiResponse<T>(false, -101, ex.Message, default(T));
                Logfile.ErrorFormat("Response: {0}", ex);
            }

            AspNetJson.AspNetJson response = new AspNetJson.AspNetJson(apiResponse);
            Logfile.DebugFormat("Response: {0}", response);
            return response;
        }

        /// <summary>
        /// Reloads the connection settings, posts with a fresh cookie container and deserializes
        /// the whole reply as ExtJsContainer&lt;T&gt; using camel-case names. It has no catch, so
        /// failures reach the caller. The uri was built by the caller beforehand.
        /// </summary>
        private ExtJsContainer<T> PerformIaRequest<T>(string uri, string arguments)
        {
            GetIASpecifications();
            CookieContainer container = new CookieContainer();
            string r = Http.HttpPost(uri, arguments, container);
            return new AspNetJson.WebSerializer().Deserialize<ExtJsContainer<T>>(r, SerializeFormat.CamelCase);
        }

        /// <summary>
        /// Wraps data already in hand as success with code 0, after reloading the connection
        /// settings as the request helpers do.
        /// </summary>
        private AspNetJson.AspNetJson CreateApiResponse<T>(T data)
        {
            GetIASpecifications();
            ApiResponse<T> apiResponse;
            try
            {
                apiResponse = new ApiResponse<T>(true, 0, null, data);
            }
            catch (Newtonsoft.Json.JsonReaderException ex)
            {
                apiResponse = new ApiResponse<T>(false, -100, ex.Message, default(T));
                Logfile.ErrorFormat("Response: {0}", ex);
            }
            catch (Exception ex)
            {
                apiResponse = new ApiResponse<T>(false, -101, ex.Message, default(T));
                Logfile.ErrorFormat("Response: {0}", ex);
            }

            AspNetJson.AspNetJson response = new AspNetJson.AspNetJson(apiResponse);
            Logfile.DebugFormat("Response: {0}", response);
            return response;
        }

        /// <summary>
        /// Returns null when all three checks pass; otherwise it returns the first failure, in the
        /// order device id (-1), credential (-2), credential type (-3). The type is lower-cased
        /// before comparison, so "Mobile" and "MOBILE" pass, while null or "wiegand" give -3.
        /// </summary>
        private AspNetJson.AspNetJson ValidateCredentials(MobileCustomCredential form)
        {
            AspNetJson.AspNetJson retVal = null;
            if (string.IsNullOrEmpty(form.DeviceId))
                retVal = new AspNetJson.AspNetJson(new ApiResponse<string>
                                                   {
                                                       success = false,
                                                       errorCode = -1,
                                                       errorMsg = "No DeviceId supplied",
                                                   });

            else if (string.IsNullOrEmpty(form.Credential))
                retVal = new AspNetJson.AspNetJson(new ApiResponse<string>
                                                   {
                                                       success = false,
                                                       errorCode = -2,
                                                       errorMsg = "No Credential supplied",
                                                   });

            else if (form.CredentialType == null || !form.CredentialType.ToLower().Equals("mobile"))
                retVal = new AspNetJson.AspNetJson(new ApiResponse<string>
                                                   {
                                                       success = false,
                                                       errorCode = -3,
                                                       errorMsg = "Wrong credential type supplied",
                                                   });
            return retVal;
        }

        /// <summary>
        /// Each check overwrites retVal instead of returning, so when several checks fail the last
        /// one wins: an empty device id together with door id 0 yields "Invalid Door Id". All
        /// errors use the ExtJs shape, with Success true and Data "false".
        /// </summary>
        private AspNetJson.AspNetJson ValidateDoorRequest(AccessRequestContract form)
        {
            AspNetJson.AspNetJson retVal = null;
            if (string.IsNullOrEmpty(form.DeviceId))
                retVal = new AspNetJson.AspNetJson(new ExtJsContainer<string>
                                                   {
                                                       Success = true,
                                                       Data = "false",
                                                       ErrorList = "No DeviceId supplied"
                                                   });

            if (string.IsNullOrEmpty(form.Credential))
                retVal = new AspNetJson.AspNetJson(new ExtJsContainer<string>
                                                   {
                                                       Success = true,
                                                       Data = "false",
                                                       ErrorList = "No Credential supplied"
                                                   });

            // Door id 0 or any negative id is rejected as well as null; 1 passes.
            if (!form.DoorId.HasValue || form.DoorId <= 0)
                retVal = new AspNetJson.AspNetJson(new ExtJsContainer<string>
                {
                    Success = true,
                    Data = "false",
                    ErrorList = "Invalid Door Id"
                });

            return retVal;
        }

        /// <summary>
        /// A null id maps to 0. The latitude and longitude are the fixed values below for every
        /// door id.
        /// </summary>
        private DoorLocactionContract GetDoorLocationByDoorId(int? formDoorId)
        {
            DoorLocactionContract doorLocation = new DoorLocactionContract();
            doorLocation.DoorId = formDoorId.HasValue ? formDoorId.GetValueOrDefault() : 0;
            doorLocation.Latitude = 39.768403;
            doorLocation.Longitude = -86.158608;

            return doorLocation;
        }
        #endregion
    }
}
