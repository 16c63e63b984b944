/*
 * Wraps a value so that turning it into a string yields JSON. AspNetJson holds the data, set by a
 * constructor or by the chainable Response method. Its ToString, also reached through the implicit
 * string conversion, serializes that data in Json format with its own WebSerializer. The other
 * classes are plain holders: one for a request (verb, URI, body), one for a response flag, payload
 * and error list in untyped and generic forms, and one for a list of items.
 */
using System;
using System.Collections.Generic;

namespace Garbenia.EAC.AspNetJson
{
    public class AspNetJson
    {
        private readonly WebSerializer _serializer;

        /// <summary>
        /// Null until set; ToString then returns the error object instead of throwing.
        /// </summary>
        private object _data;

        public AspNetJson()
        {
            _serializer = new WebSerializer();
        }

        public AspNetJson(object data) : this()
        {
            _data = data;
        }

        /// <summary>
        /// Replaces the data and returns this instance, so it can chain into the string conversion,
        /// e.g. string s = json.Response(obj);
        /// </summary>
        public AspNetJson Response(object data)
        {
            _data = data;
            return this;
        }

        public WebSerializer Serializer
        {
            get { return _serializer; }
        }

        public override string ToString()
        {
            string result = string.Empty;
            try
            {
                // Thrown only to reach the catch below, giving { "System.ArgumentException":"Data
                // value cannot be null" }.
                if(_data == null)
                {
                    throw new ArgumentException("Data value cannot be null");
                }

                // A string that already looks like a JSON object is passed through unchanged and
                // is not serialized again; any other value is serialized.
                if (_data is string && AlreadyJson(_data.ToString()))
                {
                    result = _data.ToString();
                }
                else
                {
                    result = _serializer.Serialize(_data, SerializeFormat.Json);
                }
            }
            catch (Exception ex)
            {
                // Any failure, including null data, becomes a one-property JSON object keyed by
                // the exception type name, with the message as an escaped JSON string.
                result = string.Format("{{ \"{0}\":{1} }}", ex.GetType(), Newtonsoft.Json.JsonConvert.ToString(ex.Message));
            }
            return result;
        }

        /// <summary>
        /// Checks only the first and last characters, e.g. "{x}" or "\"{x}\"" pass without the
        /// content being parsed.
        /// </summary>
        private bool AlreadyJson(string data)
        {
            if (!string.IsNullOrEmpty(data))
            {
                if (data.StartsWith("{") && data.EndsWith("}") ||
                    data.StartsWith("\"{") && data.EndsWith("}\""))
                    return true;
            }

            return false;
        }

        public static implicit operator string(AspNetJson c) { return c.ToString(); }
    }

    public class AspNetRequest
    {
        public AspNetRequest() { }
        public AspNetRequest(string uri)
            : this("GET", uri, null) { }

        public AspNetRequest(string verb, string uri, string body)
        {
            HttpVerb = verb;
            Uri = uri;
            Body = body;
        }

        public string HttpVerb { get; set; }
        public string Uri { get; set; }
        public string Body { get; set; }
    }

    public class OKResponse : AspNetResponse
    {
        /// <summary>
        /// The payload is the string "OK"; the two-argument base constructor sets Errors to an
        /// empty list.
        /// </summary>
        public OKResponse() : base("OK",true) {}    
    }  

    public class AspNetResponse
    {
        /// <summary>
        /// A payload alone gives Result true and null Errors; a payload with errors gives Result
        /// false.
        /// </summary>
        public AspNetResponse() : this(null, true, null) { }
        public AspNetResponse(object response)
            : this(response, true, null) { }

        public AspNetResponse(object response, List<string> errors)
            : this(response, false, errors)
        {
        }

        public AspNetResponse(object response, bool result, List<string> errors)
        {
            Response = response;
            Result = result;
            Errors = errors;
        }

        public AspNetResponse(object response, bool result)
            : this(response, result, new List<string>()) { }

        public bool Result { get; set; }
        public object Response { get; set; }
        public List<string> Errors { get; set; }
    }

    /// <summary>
    /// Unlike AspNetResponse, the parameterless constructor here leaves Result false and Errors
    /// null.
    /// </summary>
    public class AspNetResponse<T>
    {
        public AspNetResponse() {}

        public AspNetResponse(T response)
            : this(response, true, null) { }

        public AspNetResponse(T response, bool result, List<string> errors)
        {
            Response = response;
            Result = result;
            Errors = errors;
        }

        public bool Result { get; set; }
        public T Response { get; set; }
        public List<string> Errors { get; set; }
    }

    public class AspNetResponseContainer<T>
    {
       public AspNetResponseContainer() 
       {
           Items = new List<T>();
       }

       public List<T> Items { get; set; }
    }
}
