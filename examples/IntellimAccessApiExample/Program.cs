// The client library's example: signs in to an access-control server, creates a door, locks and
// unlocks it, reads its status, creates a person and a group, and lists them.
using System;
using IntellimAccess.Api;
using IntellimAccess.Api.Contracts;

namespace IntellimAccessApiExample
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Any count other than five prints the usage line and exits with 2, which keeps it
            // apart from 1 for a failed run.
            if (args.Length != 5)
            {
                Console.Error.WriteLine("usage: IntellimAccessApiExample.exe host port webroot user password");
                return 2;
            }

            try
            {
                // The host, port and web root are passed as text exactly as typed; the last two
                // arguments become the credentials used for every call.
                Run(new IntellimAccessApi { Hostname = args[0], Port = args[1], WebRoot = args[2] }, new IntellimAccessCredentials(args[3], args[4]));
                return 0;
            }
            catch (Exception ex)
            {
                // Any failing call ends the run with exit code 1, printing only the exception's
                // type name and message. Anything already created on the server stays there.
                Console.Error.WriteLine("{0}: {1}", ex.GetType().Name, ex.Message);
                return 1;
            }
        }

        private static void Run(IntellimAccessApi api, IntellimAccessCredentials creds)
        {
            // The time of day makes names and ids differ between runs; 14:05:09 gives "EX-140509".
            // Two runs in the same second reuse the same values.
            string tag = DateTime.Now.ToString("HHmmss");

            string created = api.Doors.CreateDoor(new DoorCreateRequest { Name = "Example door " + tag, SerialNumber = "EX-" + tag, DoorTypeId = 1, BehaviorId = 1, InZoneId = 1 }, creds);
            Console.WriteLine("CreateDoor: " + created);
            // CreateDoor returns raw response text, so the new door's id is deserialized from it.
            // The lock, unlock and status calls below depend on that id.
            int doorId = new Garbenia.EAC.WebSerializer.WebSerializer().Deserialize<DoorIdResponse>(created).DoorId;

            Console.WriteLine("Lock: " + api.Doors.ModifyLockStatus(new DoorStatusFormData { Id = doorId, LockStatus = LockStatus.Locked }, creds));
            Console.WriteLine("Unlock: " + api.Doors.ModifyLockStatus(new DoorStatusFormData { Id = doorId, LockStatus = LockStatus.Unlocked }, creds));
            // Limits the status query to the door just created.
            foreach (var status in api.Doors.GetDoorsStatus(creds, new DoorSearchQueryString { DoorIds = { doorId } }))
                Console.WriteLine("Status: door {0} '{1}' locked={2} {3}", status.Id, status.Door, status.LockStatus, status.DoorStatus);

            var person = new PersonDetailItem { ExternalId = "P-" + tag };
            person.PersonalInfo.FirstName = "Ada";
            person.PersonalInfo.LastName = "Example";
            Console.WriteLine("CreatePerson: " + api.People.CreatePerson(creds, person));
            var group = new GroupModel { Name = "Example group " + tag };
            // Membership is given by the person's ExternalId, not a server id, so the group refers
            // to the person created above.
            group.PeopleExtIdInGroup.Add(person.ExternalId);
            Console.WriteLine("CreateGroup: " + api.Groups.CreateGroup(creds, group));

            // Lists at most 100 people.
            foreach (var p in api.People.GetPeople(creds, new PeopleQueryString { Limit = 100 }))
                Console.WriteLine("Person: {0} {1} {2} ({3})", p.Id, p.FirstName, p.LastName, p.ExternalId);
            Console.WriteLine("Groups: " + api.Groups.GetGroupNames(creds, new GroupQueryString()));
            // A GroupModel carrying only the name selects which group's members to list.
            foreach (var p in api.Groups.GetPeopleInGroup(creds, new GroupModel { Name = group.Name }))
                Console.WriteLine("In {0}: {1} {2}", group.Name, p.FirstName, p.LastName);
        }
    }
}
