/*
 * Handles video integration. It lists cameras, video systems (called appliances here) and their
 * types; it creates, updates and deletes video systems; and it links cameras to readers. Read
 * calls POST or GET and deserialize the reply. Write calls go through two helpers that POST, parse
 * a returned id, and throw ApiException when that id is zero or negative. Error codes are turned
 * into text using the nested VideoRequestErrorId enum. Each public method follows the shared entry
 * log, timing and log-and-rethrow pattern.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Garbenia.EAC.Utilities.Log;
using Garbenia.EAC.WebSerializer;
using IntellimAccess.Api.Contracts;

namespace IntellimAccess.Api
{
 public class Video : ApiBase
 {
  public Video(CredentialCache creds, IIntellimApiConfig apiConfig) : base(creds, apiConfig)
  {
  }

  /// <summary>
  /// These are negative codes the server can return in place of an id. GetVideoRequestErrorText
  /// recognises exactly these eight values, -100 through -107.
  /// </summary>
  public enum VideoRequestErrorId
  {
   VideoSystemDoesNotExist = -100,
   InvalidVideoSystemType = -101,
   InvalidZone = -102,
   InvalidId = -103,
   CameraDoesNotExist = -104,
   ReaderDoesNotExist = -105,
   ReaderAlreadyAssociatedWithCamera = -106,
   AccessDenied = -107,
  }

  #region Cameras
  public List<CameraSummaryContract> GetCameras(CamerasRequest request, IntellimAccessCredentials creds)
  {
   Log.Notes(MethodBase.GetCurrentMethod().Name + "()");
   var start = DateTime.UtcNow;
   try
   {
    var uri = UriBase + "/API/VideoAPI/GetCameras";
    var arguments = "";
    AddArgument(ref arguments, "doorId", request.DoorId);
    AddArgument(ref arguments, "cameraIds", request.CameraIds);
    // ApplianceIds is sent under the server's argument name videoSystemIds, alongside the door and
    // camera filters.
    AddArgument(ref arguments, "videoSystemIds", request.ApplianceIds);
    Log.Debug($"GetCameras: '{uri}', '{arguments}'");
    var result = PostUri(creds, uri, arguments);
    // DeserializeExtjs from the base class turns the reply into the camera list.
    var cameras = DeserializeExtjs<CameraSummaryContract>(result);
    LogTiming(start);
    return cameras;
   }
   catch (Exception ex)
   {
    Log.Error("Error in " + MethodBase.GetCurrentMethod().Name + "()", ex);
    LogTiming(start);
    throw;
   }
  }
  #endregion 

  #region Appliances
  public List<VideoApplianceContract> GetAppliances(IdsRequestContract request, IntellimAccessCredentials creds)
  {
   Log.Notes(MethodBase.GetCurrentMethod().Name + "()");
   var start = DateTime.UtcNow;
   try
   {
    var uri = UriBase + "/API/VideoAPI/GetVideoSystems";
    var arguments = "";
    // The id filter is sent under "ids", and the reply goes through the same ExtJs deserialization
    // as cameras.
    AddArgument(ref arguments, "ids", request.Ids);
    Log.Debug($"GetAppliances: '{uri}', '{arguments}'");
    var result = PostUri(creds, uri, arguments);
    var appliances = DeserializeExtjs<VideoApplianceContract>(result);
    LogTiming(start);
    return appliances;
   }
   catch (Exception ex)
   {
    Log.Error("Error in " + MethodBase.GetCurrentMethod().Name + "()", ex);
    LogTiming(start);
    throw;
   }
  }

  public string CreateAppliance(VideoApplianceContract appliance, IntellimAccessCredentials creds)
  {
   Log.Notes(MethodBase.GetCurrentMethod().Name + "()");
   var start = DateTime.UtcNow;
   try
   {
    var uri = UriBase + "/API/VideoAPI/CreateVideoSystem";
    var arguments = "";
    // Form arguments are sent in this order, with ApplianceTypeId sent as videoSystemType. The
    // debug line below logs only the name, not the argument string.
    AddArgument(ref arguments, "name", appliance.Name);
    AddArgument(ref arguments, "address", appliance.Address);
    AddArgument(ref arguments, "videoUser", appliance.VideoUser);
    AddArgument(ref arguments, "password", appliance.Password);
    AddArgument(ref arguments, "systemAlias", appliance.SystemAlias);
    AddArgument(ref arguments, "videoSystemType", appliance.ApplianceTypeId);
    AddArgument(ref arguments, "port", appliance.Port);
    AddArgument(ref arguments, "streamPort", appliance.StreamPort);
    AddArgument(ref arguments, "useHttps", appliance.UseHttps);
    Log.Debug($"CreateAppliance: '{uri}', '{appliance.Name}'");
    // Throws ApiException if the returned ApplianceId is zero or negative. On success, the raw
    // response text is returned, not the parsed id.
    var result = VerifyApplianceIdResponse(creds, uri, arguments);
    LogTiming(start);
    return result;
   }
   catch (Exception ex)
   {
    Log.Error("Error in " + MethodBase.GetCurrentMethod().Name + "()", ex);
    LogTiming(start);
    throw;
   }
  }

  public string DeleteAppliance(int id, IntellimAccessCredentials creds)
  {
   Log.Notes(MethodBase.GetCurrentMethod().Name + "()");
   var start = DateTime.UtcNow;
   try
   {
    var uri = UriBase + "/API/VideoAPI/DeleteVideoSystem";
    var arguments = "";
    // Only the numeric id is sent. The reply is checked the same way as for create, so a
    // non-positive ApplianceId raises ApiException.
    AddArgument(ref arguments, "id", id);
    Log.Debug($"DeleteAppliance: '{uri}', '{arguments}'");
    var result = VerifyApplianceIdResponse(creds, uri, arguments);
    LogTiming(start);
    return result;
   }
   catch (Exception ex)
   {
    Log.Error("Error in " + MethodBase.GetCurrentMethod().Name + "()", ex);
    LogTiming(start);
    throw;
   }
  }

  public string UpdateAppliance(VideoApplianceContract appliance, IntellimAccessCredentials creds)
  {
   Log.Notes(MethodBase.GetCurrentMethod().Name + "()");
   var start = DateTime.UtcNow;
   try
   {
    var uri = UriBase + "/API/VideoAPI/UpdateVideoSystem";
    var arguments = "";
    // Sends the same fields as CreateAppliance, with id added first to identify the video system
    // to change.
    AddArgument(ref arguments, "id", appliance.Id);
    AddArgument(ref arguments, "name", appliance.Name);
    AddArgument(ref arguments, "address", appliance.Address);
    AddArgument(ref arguments, "videoUser", appliance.VideoUser);
    AddArgument(ref arguments, "password", appliance.Password);
    AddArgument(ref arguments, "systemAlias", appliance.SystemAlias);
    AddArgument(ref arguments, "videoSystemType", appliance.ApplianceTypeId);
    AddArgument(ref arguments, "port", appliance.Port);
    AddArgument(ref arguments, "streamPort", appliance.StreamPort);
    AddArgument(ref arguments, "useHttps", appliance.UseHttps);
    Log.Debug($"UpdateAppliance: '{uri}', '{appliance.Id}'");
    var result = VerifyApplianceIdResponse(creds, uri, arguments);
    LogTiming(start);
    return result;
   }
   catch (Exception ex)
   {
    Log.Error("Error in " + MethodBase.GetCurrentMethod().Name + "()", ex);
    LogTiming(start);
    throw;
   }
  }

  #endregion

  #region Camera Associations

  public string CreateCameraAssociation(CameraAssociationRequest request, IntellimAccessCredentials creds)
  {
   Log.Notes(MethodBase.GetCurrentMethod().Name + "()");
   var start = DateTime.UtcNow;
   try
   {
    var uri = UriBase + "/API/VideoAPI/CreateCameraAssociation";
    var arguments = "";
    AddArgument(ref arguments, "cameraId", request.CameraId);
    AddArgument(ref arguments, "readerId", request.ReaderId);
    Log.Debug($"CreateCameraAssociation: '{uri}', '{arguments}'");
    // Uses the generic Id check. For example, a reply id of -106 raises ApiException with code
    // -106 and text "-106".
    var result = VerifyIdResponse(creds, uri, arguments);
    LogTiming(start);
    return result;
   }
   catch (Exception ex)
   {
    Log.Error("Error in " + MethodBase.GetCurrentMethod().Name + "()", ex);
    LogTiming(start);
    throw;
   }
  }

  public string DeleteCameraAssociation(int id, IntellimAccessCredentials creds)
  {
   Log.Notes(MethodBase.GetCurrentMethod().Name + "()");
   var start = DateTime.UtcNow;
   try
   {
    var uri = UriBase + "/API/VideoAPI/DeleteCameraAssociation";
    var arguments = "";
    // The association is removed by its own id. A reply id of 0 raises ApiException with text
    // "invalid operation".
    AddArgument(ref arguments, "id", id);
    Log.Debug($"DeleteCameraAssociation: '{uri}', '{arguments}'");
    var result = VerifyIdResponse(creds, uri, arguments);
    LogTiming(start);
    return result;
   }
   catch (Exception ex)
   {
    Log.Error("Error in " + MethodBase.GetCurrentMethod().Name + "()", ex);
    LogTiming(start);
    throw;
   }
  }

  #endregion

  #region ApplianceTypes
  public List<VideoApplianceTypeContract> GetApplianceTypes(IntellimAccessCredentials creds)
  {
   Log.Notes(MethodBase.GetCurrentMethod().Name + "()");
   var start = DateTime.UtcNow;
   try
   {
    var uri = UriBase + "/API/VideoAPI/GetVideoSystemTypes";
    Log.Debug($"GetApplianceTypes: '{uri}'");
    var result = GetUri(creds, uri);
    // The reply is parsed as a plain list of types, not through the ExtJs helper used for cameras
    // and appliances.
    var applianceTypes = Serializer.Deserialize<List<VideoApplianceTypeContract>>(result, SerializeFormat.Xml);
    LogTiming(start);
    return applianceTypes;
   }
   catch (Exception ex)
   {
    Log.Error("Error in " + MethodBase.GetCurrentMethod().Name + "()", ex);
    LogTiming(start);
    throw;
   }
  }
  #endregion

  #region Helpers
  /// <summary>
  /// POSTs the arguments, reads ApplianceId from the XML reply, and treats any value of 0 or below
  /// as failure. The error text comes from GetVideoRequestErrorText, so 0 yields "invalid
  /// operation" while a listed code such as -100 yields "-100".
  /// </summary>
  private string VerifyApplianceIdResponse(IntellimAccessCredentials creds, string uri, string arguments)
  {
   var result = PostUri(creds, uri, arguments);
   var response = Serializer.Deserialize<ApplianceIdResponse>(result, SerializeFormat.Xml);
   if (response.ApplianceId <= 0)
    throw new ApiException(response.ApplianceId, GetVideoRequestErrorText(response.ApplianceId));
   return result;
  }

  /// <summary>
  /// Performs the same check as VerifyApplianceIdResponse but reads the reply's Id field, for
  /// requests whose reply carries a generic id.
  /// </summary>
  private string VerifyIdResponse(IntellimAccessCredentials creds, string uri, string arguments)
  {
   var result = PostUri(creds, uri, arguments);
   var response = Serializer.Deserialize<IdResponse>(result, SerializeFormat.Xml);
   if (response.Id <= 0)
    throw new ApiException(response.Id, GetVideoRequestErrorText(response.Id));
   return result;
  }

  /// <summary>
  /// Casting any int to the enum succeeds, so unknown values fall through to the default branch.
  /// Listed codes return their own number as text, for example -107 gives "-107". Anything else,
  /// such as -1 or 0, gives "invalid operation".
  /// </summary>
  private string GetVideoRequestErrorText(int value)
  {
   var id = (VideoRequestErrorId)value;
   switch (id)
   {
    case VideoRequestErrorId.AccessDenied:
    case VideoRequestErrorId.CameraDoesNotExist:
    case VideoRequestErrorId.InvalidId:
    case VideoRequestErrorId.InvalidVideoSystemType:
    case VideoRequestErrorId.InvalidZone:
    case VideoRequestErrorId.ReaderAlreadyAssociatedWithCamera:
    case VideoRequestErrorId.ReaderDoesNotExist:
    case VideoRequestErrorId.VideoSystemDoesNotExist:
     return value.ToString();
    default:
     return "invalid operation";
   }
  }
  #endregion
 }
}
