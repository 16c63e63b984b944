/*
 * Defines person data: summary rows, a detailed record split into personal, contact, role, group
 * and credential parts, and small request models. The detailed record has two forms sharing
 * BasePersonDetailItem: APIPersonDetailItem keeps notes as a list and PersonDetailItem keeps them
 * as one string, and PersonDetailItem's converting constructor turns the first into the second.
 * PeopleGroupInfo accepts group ids to add or remove as loosely typed values and parses them into
 * integer lists each time they are read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace IntellimAccess.Api.Contracts
{
    /// <summary>
    /// Values are explicit, and Unknown is 0, so default(CredentialType) and an unset field read as
    /// Unknown.
    /// </summary>
    public enum CredentialType
    {
        Unknown = 0,
        Wiegand = 1,
        Guid = 2,
        Generic = 3
    }

    public class PersonSummaryItem
    {
        public PersonSummaryItem() { }

        public string FirstName { get; set; }

        public string LastName { get; set; }

        public string CardNumber { get; set; }

        public string CardStatus { get; set; }

        public string EmployeeId { get; set; }

        public string UserRole { get; set; }

        public bool IsGroupMember { get; set; }

        public string MiddleInitial { get; set; }

        public bool IsCredentialHolder { get; set; }

        public string Username { get; set; }

        public int Id { get; set; }

        public string ExternalId { get; set; }
        public int ZoneID { get; set; }
    }


    /// <summary>
    /// Wraps one PersonDetailItem under Data; Data is not created by the constructor and stays null
    /// until set.
    /// </summary>
    public class ExtJsPersonDetailItem
    {
        public ExtJsPersonDetailItem() { }

        public PersonDetailItem Data { get; set; }
    }

    public class BasePersonDetailItem
    {
        /// <summary>
        /// Every nested part starts as an empty object or list so a new item can be filled in
        /// without null checks; Id, ZoneID and the nullable flags keep their defaults.
        /// </summary>
        public BasePersonDetailItem()
        {
            PersonalInfo = new PersonalInfo();
            CustomFields = new List<CustomFields>();
            BadgeInfo = new WeigandCredential();
            RoleInfo = new RoleInfo();
            GroupInfo = new PeopleGroupInfo();
            WiegandCredentials = new List<WeigandCredential>();
            CustomCredentialStrings = new List<string>();
        }

        public int Id { get; set; }
        public string ExternalId { get; set; }
        public bool? SaveImage { get; set; }
        public string ImageFilename { get; set; }
        public bool? KeepImageAspect { get; set; }
        public bool? IsCredentialHolder { get; set; }
        public bool? IsSystemUser { get; set; }
        public PersonalInfo PersonalInfo { get; set; }
        public PeopleGroupInfo GroupInfo { get; set; }
        public List<CustomFields> CustomFields { get; set; }
        public WeigandCredential BadgeInfo { get; set; }
        public RoleInfo RoleInfo { get; set; }
        public List<WeigandCredential> WiegandCredentials { get; set; }
        public List<string> CustomCredentialStrings { get; set; }
        public int? ZoneID { get; set; }
    }

    public class APIPersonDetailItem : BasePersonDetailItem
    {

        /// <summary>
        /// Adds an empty ContactInfo whose Notes list is itself empty, so the converting
        /// constructor of PersonDetailItem can join it without error.
        /// </summary>
        public APIPersonDetailItem()
        {
            ContactInfo = new ContactInfo();
        }

        // The API contact info holds the notes as a list
        public ContactInfo ContactInfo { get; set; }
    }
    public class PersonDetailItem : BasePersonDetailItem
    {
        public PersonDetailItem()
        {
            ContactInfo = new IAContactInfo();
        }

        // Converts an API person detail item to IA
        public PersonDetailItem(APIPersonDetailItem detailItem)
        {
            // The base constructor has already allocated default parts; each assignment here
            // replaces one with the source's object. All but ContactInfo are copied by reference,
            // so the new item shares PersonalInfo, GroupInfo, BadgeInfo, RoleInfo and the lists
            // with the source, and changing one changes the other. A null detailItem throws
            // NullReferenceException.
            Id = detailItem.Id;
            ExternalId = detailItem.ExternalId;
            SaveImage = detailItem.SaveImage;
            ImageFilename = detailItem.ImageFilename;
            KeepImageAspect = detailItem.KeepImageAspect;
            IsCredentialHolder = detailItem.IsCredentialHolder;
            IsSystemUser = detailItem.IsSystemUser;
            PersonalInfo = detailItem.PersonalInfo;
            // ContactInfo is the only part rebuilt rather than shared; a null source ContactInfo
            // throws inside the IAContactInfo constructor.
            ContactInfo = new IAContactInfo(detailItem.ContactInfo);
            CustomFields = detailItem.CustomFields;
            BadgeInfo = detailItem.BadgeInfo;
            RoleInfo = detailItem.RoleInfo;
            GroupInfo = detailItem.GroupInfo;
            WiegandCredentials = detailItem.WiegandCredentials;
            CustomCredentialStrings = detailItem.CustomCredentialStrings;
            ZoneID = detailItem.ZoneID;
        }

        /// <summary>
        /// Set to an empty IAContactInfo by the parameterless constructor, so notes here are a
        /// single string.
        /// </summary>
        public IAContactInfo ContactInfo { get; set; }
    }

    /// <summary>
    /// Has no members, so each entry in a CustomFields list carries no data in this form.
    /// </summary>
    public class CustomFields
    {
        public CustomFields() { }
    }

    public class PersonalInfo
    {
        public PersonalInfo() { }

        public int Id { get; set; }
        public string FirstName { get; set; }
        public string MiddleInitial { get; set; }
        public string LastName { get; set; }
        public string DisplayName { get; set; }
        public string EmployeeId { get; set; }
        public string Title { get; set; }
        public string Suffix { get; set; }
        public string Department { get; set; }
    }

    public class BaseContactInfo
    {
        public BaseContactInfo() { }

        public string PrimaryEmail { get; set; }
        public string SecondaryEmail { get; set; }
        public string Company { get; set; }
        public string Office { get; set; }
        public string Building { get; set; }
        public string Position { get; set; }
        public string LicensePlateNumber { get; set; }
        public string PrimaryPhoneNumber { get; set; }
        public string PrimaryExtension { get; set; }
        public string CellPhoneNumber { get; set; }
    }

    public class ContactInfo : BaseContactInfo
    {
        public ContactInfo() : base()
        {
            Notes = new List<string>();
        }

        public List<string> Notes { get; set; }

    }
    public class IAContactInfo : BaseContactInfo
    {
        public IAContactInfo() : base() { }

        /// <summary>
        /// Copies every contact field one by one; a null contactInfo throws NullReferenceException
        /// on the first read.
        /// </summary>
        public IAContactInfo(ContactInfo contactInfo) : base()
        {
            PrimaryEmail = contactInfo.PrimaryEmail;
            SecondaryEmail = contactInfo.SecondaryEmail;
            Company = contactInfo.Company;
            Office = contactInfo.Office;
            Building = contactInfo.Building;
            Position = contactInfo.Position;
            LicensePlateNumber = contactInfo.LicensePlateNumber;
            // Joins the note list into one string, e.g. ["gate", "night"] becomes "gate, night"
            // and an empty list gives "". A null Notes list makes String.Join throw
            // ArgumentNullException, and the join cannot be split back exactly if a note itself
            // contains ", ".
            Notes = String.Join(", ", contactInfo.Notes);
            PrimaryPhoneNumber = contactInfo.PrimaryPhoneNumber;
            PrimaryExtension = contactInfo.PrimaryExtension;
            CellPhoneNumber = contactInfo.CellPhoneNumber;
        }

        public string Notes { get; set; }
    }

    /// <summary>
    /// WiegandCredential class.  This is a collection of things that matter to a Wiegand credential.
    /// </summary>
    public class WeigandCredential
    {
        public WeigandCredential() { }

        /// <summary>
        /// Dates and times are separate strings and TimeZoneBias is a plain number; nothing here
        /// parses or combines them.
        /// </summary>
        public int? TimeZoneBias { get; set; }
        public bool? Disabled { get; set; }
        public string ExpirationDate { get; set; }
        public string ExpirationTime { get; set; }
        public string ActivationDate { get; set; }
        public string ActivationTime { get; set; }
        public string SiteCode { get; set; }
        public string CardIssueCode { get; set; }
        public string PinCode { get; set; }
        public int? Id { get; set; }
        public string ExternalId { get; set; }
    }

    /// <summary>
    /// RoleInfo class.  This is a collection of things that matter to a role.
    /// </summary>
    public class RoleInfo
    {
        public RoleInfo() { }

        public string Role { get; set; }

        public string Username { get; set; }
        public string Password { get; set; }

        public string PasswordConfirm { get; set; }
        public bool PasswordChanged { get; set; }
        public int? ZoneId { get; set; }
    }


    /// <summary>
    /// Group ids arrive in AddGroups and RemoveGroups as loosely typed values and are read back as
    /// integer lists through GroupsToAdd and GroupsToRemove, which parse on every read.
    /// </summary>
    public class PeopleGroupInfo
    {
        /// <summary>
        /// Typed as object so they can hold whatever the JSON binder produces, such as a number, a
        /// string or an array token.
        /// </summary>
        public object AddGroups { get; set; }
        public object RemoveGroups { get; set; }

        /// <summary>
        /// Cache that accumulates across reads and writes of GroupsToAdd; it is only null before
        /// the first get or set.
        /// </summary>
        private List<int> _groupsToAdd;
        public List<int> GroupsToAdd
        {
            get
            {
                // Each read re-parses AddGroups. The first read copies the parse as is, duplicates
                // kept; later reads Union it into the cache, which drops duplicates. E.g.
                // AddGroups "[3,5,3]" gives [3,5,3] first, then [3,5]. A value set earlier is kept
                // and merged: after setting [7] with AddGroups "4", a read gives [7,4]. Malformed
                // text throws on every read.
                var currentList = ParseObjectToList<int>(AddGroups);
                if (_groupsToAdd == null)
                {
                    _groupsToAdd = currentList.ToList();
                    return _groupsToAdd;
                }

                _groupsToAdd = _groupsToAdd.Union(currentList).ToList();

                return _groupsToAdd;
            }
            // null becomes an empty list rather than null, so the next get Unions AddGroups into
            // it; any other list is stored deduplicated with Distinct, keeping first-seen order,
            // e.g. [2,2,9] becomes [2,9].
            set
            {
                if (value == null)
                {
                    _groupsToAdd = new List<int>();
                    return;
                }

                _groupsToAdd = value.Distinct().ToList();
            }
        }
        private List<int> _groupsToRemove;
        /// <summary>
        /// Same rules as GroupsToAdd but driven by RemoveGroups and its own cache; the two lists
        /// are not checked against each other, so one id can appear in both.
        /// </summary>
        public List<int> GroupsToRemove
        {
            get
            {
                var currentList = ParseObjectToList<int>(RemoveGroups);
                if (_groupsToRemove == null)
                {
                    _groupsToRemove = currentList.ToList();
                    return _groupsToRemove;
                }

                _groupsToRemove = _groupsToRemove.Union(currentList).ToList();

                return _groupsToRemove;
            }
            set
            {
                if (value == null)
                {
                    _groupsToRemove = new List<int>();
                    return;
                }

                _groupsToRemove = value.Distinct().ToList();
            }
        }


        /// <summary>
        /// Converts the value to text and parses it as JSON: null or blank text gives an empty
        /// list, text starting with "[" is read as a list, and anything else is read as one item.
        /// E.g. "[1,2]" gives [1,2] and "7" gives [7].
        /// </summary>
        public List<T> ParseObjectToList<T>(object ambiguousObject)
        {
            var result = new List<T>();
            if (ambiguousObject == null)
                return result;

            // Removes every pair of adjacent double quotes, so an empty JSON string literal ("")
            // turns into blank text and yields an empty list instead of a parse error.
            var cleansedString = ambiguousObject.ToString().Replace("\"\"", "");
            if (string.IsNullOrWhiteSpace(cleansedString))
                return result;

            // TrimStart is used only for the check; Json.NET accepts the leading whitespace left
            // in the string.
            if (cleansedString.TrimStart().StartsWith("["))
                return JsonConvert.DeserializeObject<List<T>>(cleansedString);
            result.Add(JsonConvert.DeserializeObject<T>(cleansedString));
            return result;
        }

    }

    public class PersonGroupMembership
    {
        public PersonGroupMembership() { }

        public int Id { get; set; }
        public string Name { get; set; }
        public string ExternalId { get; set; }
    }

    public class SetImageModel
    {
        public string Image { get; set; }
        public int Id { get; set; }
        /// <summary>
        /// ImageNumber is 1 unless the caller or the incoming JSON sets it.
        /// </summary>
        public int ImageNumber { get; set; } = 1;
    }
}
