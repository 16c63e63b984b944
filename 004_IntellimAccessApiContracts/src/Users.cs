/*
 * Models for querying, listing and editing system users. UsersQueryString builds on
 * QueryStringBase and exposes its Dir member under the name Direction. The summary and detail
 * types fill every string with empty text in their constructors, and UserDetailItem creates its
 * nested UserInfo and UserRoleInfo, so fresh instances carry no nulls.
 */
namespace IntellimAccess.Api.Contracts
{
    public class UsersQueryString : QueryStringBase
    {
        /// <summary>
        /// Direction reads and writes Dir directly, so setting either one changes both.
        /// </summary>
        public string Direction { get { return Dir; } set { Dir = value; } }
        /// <summary>
        /// Nullable, so a query that leaves the id out stays null instead of 0.
        /// </summary>
        public int? Id { get; set; }
    }

    public class UserSummaryItem
    {
        public UserSummaryItem()
        {
            FirstName = string.Empty;
            LastName = string.Empty;
            Username = string.Empty;
            Id = 0;
        }
        public string FirstName { get; set; }

        public string LastName { get; set; }

        public string Username { get; set; }

        public int Id { get; set; }
    }

    public class UserDetailItem
    {
        public UserDetailItem()
        {
            CustomerId = string.Empty;
            PersonalInfo = new UserInfo();
            RoleInfo = new UserRoleInfo();
        }

        public string CustomerId { get; set; }
        public UserInfo PersonalInfo { get; set; }
        public UserRoleInfo RoleInfo { get; set; }
    }

    public class UserInfo
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }

        public UserInfo()
        {
            FirstName = string.Empty;
            LastName = string.Empty;
        }
    }

    public class UserRoleInfo
    {
        public string Username { get; set; }
        public string Password { get; set; }
        /// <summary>
        /// PasswordConfirm is kept beside Password; no comparison between them happens here.
        /// </summary>
        public string PasswordConfirm { get; set; }
        public UserRoleInfo()
        {
            Username = string.Empty;
            Password = string.Empty;
            PasswordConfirm = string.Empty;
        }        
    }
}
