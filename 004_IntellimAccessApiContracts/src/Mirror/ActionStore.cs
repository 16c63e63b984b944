using System.Collections.Generic;
using System.Linq;
using System.Web;
using Newtonsoft.Json;

namespace IntellimAccess.Api.Contracts.Mirror
{
    /// <summary>
    /// ActionLoadReturn class.  The websites instantiate this object, then
    /// return the value of this class as the javascript reply.
    /// </summary>
    public class ActionLoadReturn
    {
        #region Members

        /// <summary>
        /// This is the total number of records.
        /// </summary>
        private readonly int _count;

        /// <summary>
        /// Indicator that is passed back to the client as the operational status
        /// and is used by the success function of the calls.
        /// </summary>
        public bool success { get; set; }

        /// <summary>
        /// bound data from the query
        /// </summary>
        public object data { get; set; }
        /// <summary>
        /// List of errors - this value will be null if there are no errors
        /// </summary>
        public List<ErrorNode> errorList { get; set; }

        /// <summary>
        /// Internal with a private setter, so it is neither set by callers outside the assembly nor
        /// shown through a public API.
        /// </summary>
        internal bool wrap { get; private set; }

        public string authToken { get; set; }

        /// <summary>
        /// Always empty here, since nothing in this class adds to it.
        /// </summary>
        private readonly List<LicenseModel> _licenses = new List<LicenseModel>();
        #endregion

        #region constructor

        /// <summary>
        /// Defaults to success with no data and a null error list; a null errorList means no
        /// errors.
        /// </summary>
        public ActionLoadReturn()
        {
            success = true;
            wrap = false;
            errorList = null;
            data = null;
        }

        /// <summary>
        /// Count is stored privately and is not part of the serialized reply.
        /// </summary>
        public ActionLoadReturn(bool success, object data, int count) : this()
        {
            this.success = success;
            _count = count;
            this.data = data;
        }
        #endregion
    }
    public class LicenseModel
    {
        public LicenseModel()
        {
        }

        public int Count { get; set; }
        public int Allowed { get; set; }
        public string Name { get; set; }
        public string Prompt { get; set; }
        public bool LimitReached { get; set; }
        public bool LimitExceeded { get; set; }
    }
    /// <summary>
    /// Submit reply; errorMsg and errors start as "" and an empty list so the client never sees
    /// nulls.
    /// </summary>
    public class ActionSubmitReturn
    {
        public bool success { get; set; }
        public int RecordId { get; set; }
        public bool wrap { get; set; }
        public bool logout { get; set; }
        public int errorCode { get; set; }
        public string errorMsg { get; set; } = "";
        public List<ErrorNode> errors { get; set; } = new List<ErrorNode>();

        public ActionSubmitReturn()
        {
        }

        /// <summary>
        /// RecordId, errorCode and the flags keep their zero and false defaults.
        /// </summary>
        public ActionSubmitReturn(bool success, string errorMsg)
        {
            this.success = success;
            this.errorMsg = errorMsg;
        }

        public override string ToString()
        {
            // Indented JSON of the whole reply, for readable output.
            return JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented);
        }
    }
    public class ErrorNode
    {
        public string id { get; set; }
        public string msg { get; set; }
    }
}
