/*
 * Wraps the access-control server's people endpoints: each public method builds a URL from
 * UriBase, sends a query-string GET, a form POST or a JSON POST through the base-class helpers
 * using the caller's credentials, logs the call and its timing, and returns the raw response text,
 * with typed variants deserializing that text. Failures are logged, timed and rethrown, except in
 * SendPersonImage, which reports failure by returning false. UpdatePerson can first fetch the
 * stored record and overlay the caller's partial record on it through the private Update* helpers,
 * where a non-null caller value wins and a null keeps the server's value. Image uploads are gated
 * by a server setting read through DisableAPIImageUpload, and SendPersonImage resizes and
 * Base64-encodes a local file; both CreatePerson and UpdatePerson call it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using IntellimAccess.Api.Contracts;
using IntellimAccess.Api.Contracts.Mirror;
using Garbenia.EAC.Utilities;
using Garbenia.EAC.Utilities.Log;
using Garbenia.EAC.WebSerializer;

namespace IntellimAccess.Api
{
    /// <summary>
    /// Relies on ApiBase for UriBase, CredentialCache, SetCredentials, AddArgument, the Get/Post
    /// helpers and LogTiming; every request here is built from these.
    /// </summary>
    public class People : ApiBase
    {
        /// <summary>
        /// Hands the shared credential cache and the server configuration to the base class; no
        /// state of its own is kept.
        /// </summary>
        public People(CredentialCache creds, IIntellimApiConfig apiConfig) : base(creds, apiConfig) { }

        #region CreatePerson
        /// <summary>
        /// Posts the person as JSON, then uploads the person's image only if the server reports
        /// success, image upload is enabled and ImageFilename is set, and returns the raw create
        /// response either way.
        /// </summary>
        public string CreatePerson(IntellimAccessCredentials creds, PersonDetailItem person)
        {
            Log.Notes(MethodBase.GetCurrentMethod().Name + "()"); //Log here to be able to filter out all person create/delete actions

            // Taken before any work so that the catch block can still log the elapsed time when
            // serialization or the request throws.
            var startTime = DateTime.UtcNow;
            try
            {
                var uri = UriBase + @"/API/PeopleAPI/Create";
                var arguments = Serializer.Serialize(person);

                // Must run before the CredentialCache lookup below, which reads the Username,
                // Password, Cookies and Token stored for these creds.
                SetCredentials(creds);
        
                Log.Debug($"CreatePerson: '{uri}'");

                var cred = CredentialCache[creds];
                var returnValue = PostJSON(uri, arguments, cred.Username, cred.Password, cred.Cookies, cred.Token);

                LogTiming(startTime);

                // The create response is parsed only to read success and RecordId; because the &&
                // chain short-circuits, the image-upload setting is queried only after a
                // successful create.
                var submitReturn = Serializer.Deserialize<ActionSubmitReturn>(returnValue, SerializeFormat.Xml);
                if (submitReturn.success && !DisableAPIImageUpload(creds) && !string.IsNullOrEmpty(person.ImageFilename))
                {
                    // The new person's id is known only from the create response, so the image
                    // goes to RecordId rather than to person.Id; SendPersonImage queries the
                    // upload setting again and returns false instead of throwing, so an image
                    // failure does not change the returned create response.
                    SendPersonImage(creds, person.ImageFilename, submitReturn.RecordId, person.KeepImageAspect ?? false);
                }

                return returnValue;
            }
            catch (Exception exc)
            {
                // An exception from the image-setting lookup also lands here and is rethrown, even
                // if the person was already created on the server.
                Log.Error($"Error in {MethodBase.GetCurrentMethod().Name}()", exc);
                LogTiming(startTime);
                throw;
            }
        }
        #endregion

        #region GetPeople
        /// <summary>
        /// Returns the raw list response for one page of people; paging, sort direction and the two
        /// search terms come from personQuery.
        /// </summary>
        public string GetPeopleString(IntellimAccessCredentials creds, PeopleQueryString personQuery)
        {
            Log.Notes(MethodBase.GetCurrentMethod().Name + "()");

            var startTime = DateTime.UtcNow;
            try
            {
                var uri = UriBase + @"/API/PeopleAPI/List";

                //People/List?start=0&limit=25&dir=ASC&search=&subSearch=
                var arguments = string.Empty;
                // AddArgument appends each name/value pair to arguments by reference, so the order
                // of these calls is the order of the parameters in the query string.
                AddArgument(ref arguments, "start", personQuery.Start);
                AddArgument(ref arguments, "limit", personQuery.Limit);
                AddArgument(ref arguments, "dir", personQuery.Dir);
                AddArgument(ref arguments, "search", personQuery.TextSearch);
                AddArgument(ref arguments, "subsearch", personQuery.SubSearch);
                // The parameters travel in the URL because GetUri takes no request body.
                uri = uri + '?' + arguments;
         
                Log.Debug($"GetPeopleString: '{uri}'");

                var returnValue = GetUri(creds, uri);

                LogTiming(startTime);

                return returnValue;
            }
            catch (Exception exc)
            {
                Log.Error($"Error in {MethodBase.GetCurrentMethod().Name}()", exc);
                LogTiming(startTime);
                throw;
            }
        }

        /// <summary>
        /// Typed form of GetPeopleString: unwraps the ExtJs envelope and returns only the summary
        /// items of the requested page.
        /// </summary>
        public ICollection<PersonSummaryItem> GetPeople(IntellimAccessCredentials creds, PeopleQueryString personQuery)
        {
            Log.Notes(MethodBase.GetCurrentMethod().Name + "()");

            var returnValue = GetPeopleString(creds, personQuery);

            // Throws if the response lacks the Data wrapper, since Data.Items is read without a
            // null check.
            var result = Serializer.Deserialize<ExtJsContainer<ExtJsCollection<PersonSummaryItem>>>(returnValue, SerializeFormat.Xml).Data.Items;

            return result;
        }
        #endregion

        #region UpdatePerson
        /// <summary>
        /// Sends the person as a JSON update; with syncDetailsWithServer the stored record is
        /// fetched first and only non-null values from personDetail overwrite it, so callers can
        /// send a partial record.
        /// </summary>
        public string UpdatePerson(IntellimAccessCredentials creds, PersonDetailItem personDetail, bool syncDetailsWithServer = true)
        {
            Log.Notes(MethodBase.GetCurrentMethod().Name + "()");

            // Identifies the stored record by Id and ExternalId, sending "0" when ExternalId is
            // null.
            var query = new PeopleQueryString(personDetail.Id, personDetail.ExternalId ?? "0");

            if (syncDetailsWithServer)
            {
                var backFill = GetPersonDetails(creds, query);
                // After this line personDetail refers to the server's record with the caller's
                // values applied, so everything below, including the image upload, works on the
                // merged object.
                personDetail = UpdatePersonDetailItem(personDetail, backFill);
            }

            // The image upload runs before the update request and outside the try block; its
            // boolean result is ignored, and an empty ImageFilename makes it return early without
            // a request.
            SendPersonImage(creds, personDetail.ImageFilename, personDetail.Id, personDetail.KeepImageAspect ?? false);

            // Set after the fetch and image upload, so the logged timing covers only the update
            // request itself.
            var startTime = DateTime.UtcNow;
            try
            {
                //http://<ip address>/API/PeopleAPI/UpdateUsingJson
                var uri = UriBase + @"/API/PeopleAPI/UpdateUsingJson";
                // Serializes the merged record, in which an unchanged password has been replaced
                // by the sentinel chosen in UpdatePersonRoleInfo.
                var updateEntityString = Serializer.Serialize(personDetail);

                Log.Debug($"UpdatePerson: '{uri}'");

                SetCredentials(creds);
        
                var cred = CredentialCache[creds];
                var returnValue = PostJSON(uri, updateEntityString, cred.Username, cred.Password, cred.Cookies, cred.Token);

                LogTiming(startTime);

                return returnValue;
            }
            catch (Exception exc)
            {
                Log.Error($"Error in {MethodBase.GetCurrentMethod().Name}()", exc);
                LogTiming(startTime);
                throw;
            }
        }
        #endregion

        #region DeletePerson
        /// <summary>
        /// Deletes the person identified by the query's Id and/or ExternalId and returns the raw
        /// server response.
        /// </summary>
        public string DeletePerson(IntellimAccessCredentials creds, PeopleQueryString personQuery)
        {
            Log.Notes(MethodBase.GetCurrentMethod().Name + "()"); //Log here to be able to filter out all person create/delete actions

            var startTime = DateTime.UtcNow;
            try
            {
                var uri = UriBase + @"/API/PeopleAPI/DeletePerson";
                var arguments = string.Empty;

                // Both identifiers are passed as arguments, so the server can resolve the person
                // by either.
                AddArgument(ref arguments, "id", personQuery.Id);
                AddArgument(ref arguments, "extId", personQuery.ExternalId);

                Log.Debug($"DeletePerson: '{uri}', '{arguments}'");
                // The arguments go as the POST body rather than in the URL, unlike the list and
                // group queries.
                var returnValue = PostUri(creds, uri, arguments);

                LogTiming(startTime);

                return returnValue;
            }
            catch (Exception exc)
            {
                Log.Error($"Error in {MethodBase.GetCurrentMethod().Name}()", exc);
                LogTiming(startTime);
                throw;
            }
        }
        #endregion

        #region GetPersonDetails
        /// <summary>
        /// Fetches one person's full record; any of id, external id, email address, or site and
        /// card codes can select the person, and tzbias is passed along with them.
        /// </summary>
        public string GetPersonDetailsString(IntellimAccessCredentials creds, PeopleQueryString personQuery)
        {
            Log.Notes(MethodBase.GetCurrentMethod().Name + "()");

            var startTime = DateTime.UtcNow;
            try
            {
                var uri = UriBase + @"/API/PeopleAPI/GetPersonDetails";

                var arguments = string.Empty;
                AddArgument(ref arguments, "id", personQuery.Id);
                AddArgument(ref arguments, "extId", personQuery.ExternalId);
                AddArgument(ref arguments, "emailAddress", personQuery.EmailAddress);
                AddArgument(ref arguments, "tzbias", personQuery.TZBias);
                AddArgument(ref arguments, "siteCode", personQuery.SiteCode);
                AddArgument(ref arguments, "cardCode", personQuery.CardCode);

                Log.Debug($"GetPersonDetailsString: '{uri}', '{arguments}'");

                // Posted as a form body; the response is returned unparsed for GetPersonDetails to
                // deserialize.
                var returnValue = PostUri(creds, uri, arguments);

                LogTiming(startTime);

                return returnValue;
            }
            catch (Exception exc)
            {
                Log.Error($"Error in {MethodBase.GetCurrentMethod().Name}()", exc);
                LogTiming(startTime);
                throw;
            }
        }

        /// <summary>
        /// Typed form of GetPersonDetailsString; it logs and rethrows without its own timing
        /// because the inner call already logs timing.
        /// </summary>
        public PersonDetailItem GetPersonDetails(IntellimAccessCredentials creds, PeopleQueryString personQuery)
        {
            Log.Notes(MethodBase.GetCurrentMethod().Name + "()");

            try
            {
                var returnValue = GetPersonDetailsString(creds, personQuery);

                // This is the record UpdatePerson uses as the merge target, so its nested sections
                // and lists are what the Update* helpers modify.
                var result = Serializer.Deserialize<PersonDetailItem>(returnValue, SerializeFormat.Xml);

                return result;
            }
            catch (Exception exc)
            {
                Log.Error($"Error in {MethodBase.GetCurrentMethod().Name}()", exc);
                throw;
            }
        }
        #endregion

        #region GetPeopleGroupMembership
        /// <summary>
        /// Returns the raw list of groups the person belongs to; id is nullable and is passed to
        /// AddArgument as given.
        /// </summary>
        public string GetPeopleGroupMembershipString(IntellimAccessCredentials creds, int? id)
        {
            Log.Notes(MethodBase.GetCurrentMethod().Name + "()");

            var startTime = DateTime.UtcNow;
            try
            {
                var uri = UriBase + @"/API/PeopleAPI/GetGroupsPersonIn";

                var query = string.Empty;
                AddArgument(ref query, "personId", id);
                // As in GetPeopleString, the single personId parameter is appended to the URL for
                // the GET.
                uri = uri + '?' + query;
          
                Log.Debug($"GetPeopleGroupMembershipString: '{uri}'");
                var returnValue = GetUri(creds, uri);

                LogTiming(startTime);

                return returnValue;
            }
            catch (Exception exc)
            {
                Log.Error($"Error in {MethodBase.GetCurrentMethod().Name}()", exc);
                LogTiming(startTime);
                throw;
            }
        }

        /// <summary>
        /// Only person.Id from the query is used; the other query fields are ignored.
        /// </summary>
        public List<PersonGroupMembership> GetPeopleGroupMembership(IntellimAccessCredentials creds, PeopleQueryString person)
        {
            var returnValue = GetPeopleGroupMembershipString(creds, person.Id);

            // Unwraps the same ExtJs envelope as GetPeople, here with group membership items.
            var result = Serializer.Deserialize<ExtJsContainer<ExtJsCollection<PersonGroupMembership>>>(returnValue, SerializeFormat.Xml).Data.Items;

            return result;
        }
        #endregion

        #region GetPeopleGroupNonMembership
        /// <summary>
        /// Mirror of GetPeopleGroupMembershipString that asks for the groups the person is not in;
        /// it has no typed wrapper and returns the raw response.
        /// </summary>
        public string GetPeopleGroupNonMembershipString(IntellimAccessCredentials creds, int? id)
        {
            Log.Notes(MethodBase.GetCurrentMethod().Name + "()");

            var startTime = DateTime.UtcNow;
            try
            {
                var uri = UriBase + @"/API/PeopleAPI/GetGroupsPersonNotIn";

                var query = string.Empty;
                AddArgument(ref query, "personId", id);
                uri = uri + '?' + query;

                Log.Debug($"GetPeopleGroupNonMembershipString: '{uri}'");
                var returnValue = GetUri(creds, uri);

                LogTiming(startTime);

                return returnValue;
            }
            catch (Exception exc)
            {
                Log.Error($"Error in {MethodBase.GetCurrentMethod().Name}()", exc);
                LogTiming(startTime);
                throw;
            }
        }
        #endregion

        #region GetPersonImage
        /// <summary>
        /// Downloads one of a person's stored images as raw bytes; imageNumber selects which image
        /// and is sent without range checks here.
        /// </summary>
        public byte[] GetPersonImage(IntellimAccessCredentials creds, int id, int imageNumber)
        {
            Log.Notes(MethodBase.GetCurrentMethod().Name + "()");

            var startTime = DateTime.UtcNow;
            try
            {
                var uri = UriBase + @"/API/UserImageAPI/Get";

                var arguments = string.Empty;
                AddArgument(ref arguments, "userId", id);
                AddArgument(ref arguments, "imageNumber", imageNumber);

                SetCredentials(creds);
        
                Log.Debug($"GetPersonImage: '{uri}', '{arguments}'");

                var cred = CredentialCache[creds];
                // Uses the byte-returning POST helper, so the response is not treated as text or
                // deserialized.
                var returnValue = PostReturnBytes(uri, arguments, cred.Username, cred.Password, cred.Cookies, cred.Token);

                LogTiming(startTime);

                return returnValue;
            }
            catch (Exception exc)
            {
                Log.Error($"Error in {MethodBase.GetCurrentMethod().Name}()", exc);
                LogTiming(startTime);
                throw;
            }
        }
        #endregion

        #region SuspendPerson
        /// <summary>
        /// Asks the server to suspend the person with the given id and returns its raw response.
        /// </summary>
        public string SuspendPerson(IntellimAccessCredentials creds, int id)
        {
            Log.Notes(MethodBase.GetCurrentMethod().Name + "()");

            var startTime = DateTime.UtcNow;
            try
            {
                var uri = UriBase + @"/API/PeopleAPI/SuspendPerson";
                var arguments = string.Empty;

                AddArgument(ref arguments, "id", id);

                Log.Debug($"SuspendPerson: '{uri}', '{arguments}'");
                var returnValue = PostUri(creds, uri, arguments);

                LogTiming(startTime);

                return returnValue;
            }
            catch (Exception exc)
            {
                Log.Error($"Error in {MethodBase.GetCurrentMethod().Name}()", exc);
                LogTiming(startTime);
                throw;
            }
        }
        #endregion

        #region BulkInsert
        /// <summary>
        /// Forwards a caller-built bulk payload unchanged as the JSON body; note the parameter
        /// order puts model before creds, unlike the other methods.
        /// </summary>
        public string BulkImport(string model, IntellimAccessCredentials creds)
        {
            Log.Notes(MethodBase.GetCurrentMethod().Name + "()");

            var startTime = DateTime.UtcNow;
            try
            {
                var uri = UriBase + @"/API/BulkInsert";
                var arguments = model;
        
                SetCredentials(creds);
        
                // The whole payload is written to the debug log, so large imports produce equally
                // large log entries.
                Log.Debug($"BulkImport: '{uri}', '{arguments}'");

                var cred = CredentialCache[creds];
                var returnValue = PostJSON(uri, arguments, cred.Username, cred.Password, cred.Cookies, cred.Token);

                LogTiming(startTime);

                return returnValue;
            }
            catch (Exception exc)
            {
                Log.Error($"Error in {MethodBase.GetCurrentMethod().Name}()", exc);
                LogTiming(startTime);
                throw;
            }
        }
        #endregion

        #region SetPersonImage
        /// <summary>
        /// Validates an upload request and forwards it; rejections return a serialized
        /// ActionSubmitReturn with success false instead of throwing, so callers must inspect the
        /// response text.
        /// </summary>
        public string SetPersonImage(IntellimAccessCredentials creds, SetImageModel model)
        {
            Log.Notes(MethodBase.GetCurrentMethod().Name + "()");

            var startTime = DateTime.UtcNow;
            try
            {
                // Checked first, so a disabled server rejects even a well-formed request without
                // validating the model.
                if (DisableAPIImageUpload(creds))
                {
                    var retValue = new ActionSubmitReturn() { success = false, errorMsg = "Image upload disabled due to settings" };
                    return Serializer.Serialize(retValue);
                }

                // Only image numbers 1 and 2 are accepted; 0 or 3, for example, is rejected before
                // any request.
                if (model.ImageNumber > 2 || model.ImageNumber < 1)
                {
                    var retVal = new ActionSubmitReturn { success = false, errorMsg = "Invalid ImageNumber. Valid values must be 1 or 2" };
                    return Serializer.Serialize(retVal);
                }

                // This rejection uses ActionSubmitReturn.ToString() instead of the serializer used
                // by the two checks above, so its text may differ in shape from theirs.
                if (string.IsNullOrEmpty(model.Image))
                {
                    return (new ActionSubmitReturn(false, "Image data is missing")).ToString();
                }

                // Reset so that the logged timing excludes the setting lookup above.
                startTime = DateTime.UtcNow;
                // Restores '+' characters of the Base64 alphabet that arrive as spaces, which is
                // how URL form decoding turns them; for example "ab c=" becomes "ab+c=" before
                // sending.
                model.Image = model.Image.Replace(" ", "+");

                var uri = UriBase + @"/API/PeopleAPI/SetPersonImage";
                var arguments = string.Empty;
        
                SetCredentials(creds);
                // The model is serialized after the replacement, so the corrected Base64 is what
                // the server receives.
                arguments = Serializer.Serialize(model);

                Log.Debug($"SetPersonImage: '{uri}', '{arguments}'");

                var cred = CredentialCache[creds];
                var returnValue = PostJSON(uri, arguments, cred.Username, cred.Password, cred.Cookies, cred.Token);

                LogTiming(startTime);

                return returnValue;
            }
            catch (Exception exc)
            {
                Log.Error($"Error in {MethodBase.GetCurrentMethod().Name}()", exc);
                LogTiming(startTime);
                throw;
            }
        }

        /// <summary>
        /// Reads the server's DisableAPIImageUpload setting; true means uploads are turned off.
        /// </summary>
        private bool DisableAPIImageUpload(IntellimAccessCredentials creds)
        {
            SetCredentials(creds);

            var uri = UriBase + @"/API/SystemSettingsAPI/GetDisableAPIImageUpload";
            // Issued on every call; nothing caches the result, so CreatePerson triggers this
            // request twice when it uploads an image.
            var returnValue = GetUri(creds, uri);

            Log.Debug($"DisableAPIImageUpload: '{uri}', result: {returnValue}");

            var deserialized = Serializer.Deserialize<SuccessDataErrorsModel>(returnValue, SerializeFormat.Xml);
            // bool.Parse accepts only "True" or "False" (case-insensitive), so any other or
            // missing data value throws to the caller.
            return bool.Parse(deserialized.data);
        }
        /// <summary>
        /// Returns true when there is nothing to do, when uploads are disabled, or when the upload
        /// request completes; returns false for a missing file, an empty encoding or any exception,
        /// which is logged as a warning and never rethrown.
        /// </summary>
        public bool SendPersonImage(IntellimAccessCredentials creds, string imageFile, int personId, bool keepAspect)
        {
            Log.Notes(MethodBase.GetCurrentMethod().Name + "()");

            var startTime = DateTime.UtcNow;
            try
            {
                if (string.IsNullOrEmpty(imageFile))
                {
                    Log.Info($"SendPersonImage: imageFile is null or empty, nothing to upload");
                    return true;
                }

                if (DisableAPIImageUpload(creds)) //intentionally returning true because if image upload has been disabled, it is not a "fail" condition. 
                {
                    return true;
                }

                // Reset so the timing covers only loading, resizing and posting the image.
                startTime = DateTime.UtcNow;
                SetCredentials(creds);

                var uri = UriBase + @"/API/PeopleAPI/SetPersonImage";
                Log.Debug($"SendPersonImage: '{uri}'");

                // The path is read from the local file system of the process running this code,
                // not from the server.
                var file = new System.IO.FileInfo(imageFile);
                if (!file.Exists)
                {
                    Log.Error($"File Not Found: {imageFile}, unable to send the person image");
                    return false;
                }

                // The using declarations dispose both images when the try block ends, including on
                // the early returns below.
                using var image = System.Drawing.Image.FromFile(imageFile);
                // Scales the image to fit 360 by 480, preserving the aspect ratio only when
                // keepAspect is true.
                using var resizedImage = ImageUtilities.ResizeImage(image, 360, 480, keepAspect);
                // This exception is caught by the method's own catch block, so a null resize ends
                // as a logged warning and a false result.
                if (resizedImage == null)
                    throw new ArgumentNullException("ImageUtilities.ResizeImage() returned null");

                var imageByteArray = ImageUtilities.GetImageAsByteArray(resizedImage);

                if (imageByteArray.Length == 0)
                {
                    Log.Error("ImageUtilities.GetImageAsByteArray() returned an empty byte array");
                    return false;
                }

                // The server expects the image inside JSON, so the bytes are sent as a Base64
                // string.
                var encodedImage = Convert.ToBase64String(imageByteArray);

                // Only Image and Id are set; ImageNumber keeps its default value.
                var model = new SetImageModel { Image = encodedImage, Id = personId };

                var arguments = Serializer.Serialize(model);

                Log.Debug(arguments);

                var cred = CredentialCache[creds];
                // The response is discarded, so true only means the POST did not throw, not that
                // the server accepted the image.
                PostJSON(uri, arguments, cred.Username, cred.Password, cred.Cookies, cred.Token);

                LogTiming(startTime);

                return true;
            }
            catch (Exception exc)
            {
                // Exceptions are downgraded to a warning because callers treat the image as
                // secondary to the person record.
                Log.WarnFormat("SendPersonImage exception: {0}", exc);
                LogTiming(startTime);
                return false;
            }
        }
        #endregion

        #region UpdatePerson Sub Functions
        /// <summary>
        /// Overlays the caller's record (source) on the fetched server record (target) and returns
        /// target; nested sections are merged by the helpers below, which expect source sections to
        /// be non-null where they dereference them.
        /// </summary>
        private PersonDetailItem UpdatePersonDetailItem(PersonDetailItem source, PersonDetailItem target)
        {
            // Each scalar is copied only when the caller supplied it, so a null in the request
            // means keep the server value.
            if (source.IsCredentialHolder != null)
                target.IsCredentialHolder = source.IsCredentialHolder;

            if (source.IsSystemUser != null)
                target.IsSystemUser = source.IsSystemUser;

            // handle Image separately because we also push the image directly to the server
            // if the original image was null, skip this section
            if (source.ImageFilename != null)
            {
                target.ImageFilename = source.ImageFilename;
            }

            // if the original KeepAspectImage was not provided in the JSON, skip this section
            if (source.KeepImageAspect != null)
            {
                target.KeepImageAspect = source.KeepImageAspect;
            }

            // if SaveImage was not provided in the JSON, skip this section
            if (source.SaveImage != null)
            {
                target.SaveImage = source.SaveImage;
            }

            if (source.ZoneID != null)
                target.ZoneID = source.ZoneID;

            // Each section helper mutates and returns the server section, so these assignments
            // keep target's references in place or replace the lists with merged ones.
            target.BadgeInfo = UpdatePersonBadgeInfo(source.BadgeInfo, target.BadgeInfo);
            target.ContactInfo = UpdatePersonContactInfo(source.ContactInfo, target.ContactInfo);
            target.CustomFields = UpdatePersonCustomFields(source.CustomFields, target.CustomFields);
            target.GroupInfo = UpdatePersonGroupInfo(source.GroupInfo, target.GroupInfo);
            target.PersonalInfo = UpdatePersonPersonalInfo(source.PersonalInfo, target.PersonalInfo);
            target.RoleInfo = UpdatePersonRoleInfo(source.RoleInfo, target.RoleInfo);
            // Takes the caller's BadgeInfo rather than the merged target.BadgeInfo, so only
            // caller-supplied badge fields are applied to the matching credential.
            target.WiegandCredentials = UpdatePersonWiegandCredentials(source.BadgeInfo, source.WiegandCredentials, target.WiegandCredentials);

            return target;
        }

        /// <summary>
        /// Merges login settings; the password is copied only when the caller flags
        /// PasswordChanged, and the confirm field is set to the same value so they always agree.
        /// </summary>
        private RoleInfo UpdatePersonRoleInfo(RoleInfo source, RoleInfo target)
        {
            //Username, password are required parameters for creating a person in IntellimAccess
            //So they will always have a value (even if they are empty)
            if (source.PasswordChanged)
            {
                target.PasswordChanged = source.PasswordChanged;
                target.Password = source.Password;
                target.PasswordConfirm = source.Password;
            }
            else
            {//To prevent the password from ever being inadvertantly being changed, set it to xxxx. The API knows to NEVER change password
             //if we pass XXXX and will ONLY change passwords if the crendential holder object has a password = ChangePassword
                target.Password = "xxxx";
            }
            //if role doesn't exist, or empty, skip
            if (!string.IsNullOrEmpty(source.Role))
                target.Role = source.Role;
            //IntellimAccess OOB set username = externalid if externalid exists
            if (!string.IsNullOrEmpty(source.Username))
                target.Username = source.Username;
            // Unlike Role and Username, ZoneId is copied whenever it is non-null, even if empty.
            if (source.ZoneId != null)
                target.ZoneId = source.ZoneId;

            return target;
        }

        /// <summary>
        /// Copies each non-null personal field from the caller onto the server record, leaving
        /// fields the caller omitted unchanged.
        /// </summary>
        private PersonalInfo UpdatePersonPersonalInfo(PersonalInfo source, PersonalInfo target)
        {
            //Personal Info Section
            if (source.Department != null)
                target.Department = source.Department;
            if (source.DisplayName != null)
                target.DisplayName = source.DisplayName;
            if (source.EmployeeId != null)
                target.EmployeeId = source.EmployeeId;
            if (source.FirstName != null)
                target.FirstName = source.FirstName;
            // Id is copied unconditionally, so the caller's PersonalInfo.Id always replaces the
            // server's, even when it is unset.
            target.Id = source.Id;
            if (source.LastName != null)
                target.LastName = source.LastName;
            if (source.MiddleInitial != null)
                target.MiddleInitial = source.MiddleInitial;

            if (source.Suffix != null)
                target.Suffix = source.Suffix;
            if (source.Title != null)
                target.Title = source.Title;

            return target;
        }

        /// <summary>
        /// Replaces the server's add/remove group lists with the caller's, deduplicated; an empty
        /// or null caller list leaves the server's list as it was.
        /// </summary>
        private PeopleGroupInfo UpdatePersonGroupInfo(PeopleGroupInfo source, PeopleGroupInfo target)
        {
            if (source.GroupsToAdd != null && source.GroupsToAdd.Any())
            {
                target.GroupsToAdd = new List<int>();
                // Distinct drops repeats while keeping first-seen order, for example 3, 3, 5
                // becomes 3, 5.
                target.GroupsToAdd.AddRange(source.GroupsToAdd.Distinct().ToList());
            }

            if (source.GroupsToRemove != null && source.GroupsToRemove.Any())
            {
                target.GroupsToRemove = new List<int>();
                target.GroupsToRemove.AddRange(source.GroupsToRemove.Distinct().ToList());
            }

            return target;
        }

        /// <summary>
        /// Appends the caller's custom fields to the server's list without matching or
        /// deduplication; server [A] plus caller [B] gives [A, B], and sending A again gives A
        /// twice.
        /// </summary>
        private List<CustomFields> UpdatePersonCustomFields(List<CustomFields> source, List<CustomFields> target)
        {
            if (source != null)
            {
                foreach (var customField in source)
                {
                    // Adds to the fetched list in place, so target must be non-null whenever
                    // source has entries.
                    target.Add(customField);
                }
            }

            return target;
        }

        /// <summary>
        /// Copies each non-null contact field from the caller onto the server record, leaving
        /// omitted fields unchanged.
        /// </summary>
        private IAContactInfo UpdatePersonContactInfo(IAContactInfo source, IAContactInfo target)
        {
            if (source.Building != null)
                target.Building = source.Building;
            if (source.CellPhoneNumber != null)
                target.CellPhoneNumber = source.CellPhoneNumber;
            if (source.Company != null)
                target.Company = source.Company;
            if (source.LicensePlateNumber != null)
                target.LicensePlateNumber = source.LicensePlateNumber;
            if (source.Notes != null)
                target.Notes = source.Notes;
            if (source.Office != null)
                target.Office = source.Office;
            if (source.Position != null)
                target.Position = source.Position;
            if (source.PrimaryEmail != null)
                target.PrimaryEmail = source.PrimaryEmail;
            if (source.PrimaryExtension != null)
                target.PrimaryExtension = source.PrimaryExtension;
            if (source.PrimaryPhoneNumber != null)
                target.PrimaryPhoneNumber = source.PrimaryPhoneNumber;
            if (source.SecondaryEmail != null)
                target.SecondaryEmail = source.SecondaryEmail;

            return target;
        }

        /// <summary>
        /// Copies each non-null badge field from source onto target in place and returns target; it
        /// serves both the BadgeInfo merge and the update of a matched Wiegand credential.
        /// </summary>
        private WeigandCredential UpdatePersonBadgeInfo(WeigandCredential source, WeigandCredential target)
        {
            if (source.ActivationDate != null)
                target.ActivationDate = source.ActivationDate;
            if (source.ActivationTime != null)
                target.ActivationTime = source.ActivationTime;
            if (source.CardIssueCode != null)
                target.CardIssueCode = source.CardIssueCode;
            if (source.Disabled != null)
                target.Disabled = source.Disabled;
            if (source.ExpirationDate != null)
                target.ExpirationDate = source.ExpirationDate;
            if (source.ExpirationTime != null)
                target.ExpirationTime = source.ExpirationTime;
            if (source.PinCode != null)
                target.PinCode = source.PinCode;
            if (source.SiteCode != null)
                target.SiteCode = source.SiteCode;
            if (source.TimeZoneBias != null)
                target.TimeZoneBias = source.TimeZoneBias;
            // Including Id means a caller-supplied badge Id also overwrites the Id of whichever
            // credential this is applied to.
            if (source.Id != null)
                target.Id = source.Id;

            return target;
        }

        /// <summary>
        /// Merges the caller's credential list (wCredentials) with the server's (wFullCredentials);
        /// badgeModel selects and patches a server credential by site code and card issue code.
        /// </summary>
        private List<WeigandCredential> UpdatePersonWiegandCredentials(WeigandCredential badgeModel, List<WeigandCredential> wCredentials, List<WeigandCredential> wFullCredentials)
        {
            //users will specify via badgeInfo what wiegand credential they want to update
            if (badgeModel != null)
            {
                //get the wiegand credential object to be updated
                var updateWiegand = wFullCredentials.FirstOrDefault(c => c.SiteCode == badgeModel.SiteCode && c.CardIssueCode == badgeModel.CardIssueCode);
                // The matched server credential is changed in place, but it reaches the result
                // only if no caller credential shares its Id.
                if (updateWiegand != null)
                    UpdatePersonBadgeInfo(badgeModel, updateWiegand);
            }

            // Starts from a copy of the caller's list, so caller entries take precedence and
            // wCredentials itself is not modified.
            var updatedWiegandCredentials = wCredentials.ToList();

            // Adds server credentials whose Id is not already present; caller [Id 7] and server
            // [7, 9] give caller's 7 plus server's 9.
            foreach (var wc in wFullCredentials)
            {
                var existingWiegand = updatedWiegandCredentials.Find(t => t.Id == wc.Id);
                if (existingWiegand == null)
                    updatedWiegandCredentials.Add(wc);
            }

            // With exactly one credential in the result, the badge fields are applied to it even
            // when site and card codes did not match above.
            if (updatedWiegandCredentials.Count == 1)
            {
                if (badgeModel != null)
                {
                    UpdatePersonBadgeInfo(badgeModel, updatedWiegandCredentials[0]);
                }
            }

            // The merged list replaces the server's credential list in the record sent by
            // UpdatePerson.
            return updatedWiegandCredentials;
        }
        #endregion
    }
}
