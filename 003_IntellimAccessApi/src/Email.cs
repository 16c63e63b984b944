/*
 * Sends email through two EventsAPI endpoints. One takes a literal subject, body and recipient
 * lists. The other names a template and fills it with who, what, where and when values plus group
 * or person ids. Each method checks its contract, appends each field to one argument string with
 * AddArgument, posts it with PostUri under the caller's credentials, and returns the raw response
 * string. Both log entry, the request and elapsed time. Any failure, including a failed check, is
 * logged as an error with timing and rethrown unchanged.
 */
using System;
using System.Linq;
using System.Reflection;
using IntellimAccess.Api.Contracts;
using Garbenia.EAC.Utilities;
using Garbenia.EAC.Utilities.Log;

namespace IntellimAccess.Api
{
    public class Email : ApiBase
    {
        public Email(CredentialCache creds, IIntellimApiConfig apiConfig) : base(creds, apiConfig) { }

        public string SendEmail(EmailContract contract, IntellimAccessCredentials creds)
        {
            Log.Notes(MethodBase.GetCurrentMethod().Name + "()");

            var startTime = DateTime.UtcNow;

            try
            {
                var uri = UriBase + "/API/EventsAPI/SendEmail";
                var args = string.Empty;

                if( contract.ToRecipients != null )
                {
                    // Null, blank and whitespace entries are dropped, and duplicates are removed
                    // with the default case-sensitive string comparison. The cleaned list replaces
                    // the caller's list on the contract. Example: ["a@x", " ", "a@x", "A@x"]
                    // becomes ["a@x", "A@x"]. Cc and Bcc lists are not cleaned.
                    contract.ToRecipients = contract.ToRecipients.Where(r => !string.IsNullOrWhiteSpace(r)).Distinct().ToList();
                }
                // A null list, or one the filter above emptied, is rejected. The throw lands in
                // the catch below, so it is logged and timed before reaching the caller.
                if (contract.ToRecipients == null || !contract.ToRecipients.Any()) {
                    throw new Exception("Error: ToRecipients field cannot be empty");
                }

                AddArgument(ref args, "Subject", contract.Subject, false);
                AddArgument(ref args, "Body", contract.Body, false);
                AddArgument(ref args, "ToRecipients", contract.ToRecipients, false);
                AddArgument(ref args, "CcRecipients", contract.CcRecipients, false);
                AddArgument(ref args, "BccRecipients", contract.BccRecipients, false);
                Log.Debug("SendEmail: '" + uri + "', '" + args + "'");
                // Attachments are appended after the Debug line, so the logged argument string
                // never includes them.
                AddArgument(ref args, "Attachments", contract.Attachments, false);

                var response = PostUri(creds, uri, args);

                LogTiming(startTime);

                return response;
            }
            catch (Exception error)
            {
                Log.Error("Error in " + MethodBase.GetCurrentMethod().Name + "()", error);
                LogTiming(startTime);


                throw;
            }
        }

        public string SendEmailTemplate(EmailTemplateContract contract, IntellimAccessCredentials creds)
        {
            Log.Notes(MethodBase.GetCurrentMethod().Name + "()");

            var startTime = DateTime.UtcNow;

            try
            {
                var uri = UriBase + "/API/EventsAPI/SendEmailTemplate";
                var args = string.Empty;

                if (string.IsNullOrWhiteSpace(contract.TemplateName)) {
                    throw new Exception("Error: TemplateName field cannot be empty");
                }

                if (string.IsNullOrWhiteSpace(contract.What)) {
                    throw new Exception("Error: the What field cannot be empty");
                }

                // At least one of the two To lists must have entries; Cc or Bcc entries alone do
                // not satisfy this check.
                if (contract.ToGroupIds.Count == 0 && contract.ToPersonIds.Count == 0 ) {
                    throw new Exception(
                          "Error: both ToGroupIds and ToPersonIds fields cannot be empty."
                        +"  You must populate one of them.");
                }

                AddArgument(ref args, "TemplateName", contract.TemplateName, false);
                AddArgument(ref args, "Who", contract.Who, false);
                AddArgument(ref args, "What", contract.What, false);
                AddArgument(ref args, "Where", contract.Where, false);

                // When
                var when = contract.When;
                // Only null or empty is replaced, so a whitespace When is sent as is. The default
                // is the current UTC time in the culture-dependent DateTime.ToString() format, not
                // a round-trip format.
                if( string.IsNullOrEmpty(when) )
                {
                    when = DateTime.UtcNow.ToString();
                }
                AddArgument(ref args, "When", when, false);

                AddArgument(ref args, "ToGroupIds", contract.ToGroupIds, false);
                AddArgument(ref args, "CcGroupIds", contract.CcGroupIds, false);
                AddArgument(ref args, "BccGroupIds", contract.BccGroupIds, false);
                AddArgument(ref args, "ToPersonIds", contract.ToPersonIds, false);
                AddArgument(ref args, "CcPersonIds", contract.CcPersonIds, false);
                AddArgument(ref args, "BccPersonIds", contract.BccPersonIds, false);
                AddArgument(ref args, "EventId", contract.EventId, true);

                AddArgument(ref args, "Attachments", contract.Attachments, false);
                // Unlike SendEmail, this log line comes after Attachments, so the logged arguments
                // include them.
                Log.Debug("SendEmailTemplate: '" + uri + "', '" + args + "'");

                var response = PostUri(creds, uri, args);

                LogTiming(startTime);

                return response;
            }
            catch (Exception error)
            {
                Log.Error("Error in " + MethodBase.GetCurrentMethod().Name + "()", error);
                LogTiming(startTime);


                throw;
            }
        }
    }
}
