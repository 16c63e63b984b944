/*
 * Turns objects into JSON, XML or query text and back, handing JSON and XML work to a
 * JSONNetSerializer it owns. Query text always passes through JSON. Outgoing objects are
 * serialized to JSON and flattened by Converters.JsonToRequestQuery. Incoming queries are parsed
 * into a dictionary, rewritten as JSON by Converters.DictionaryToJson and then deserialized, with
 * failures rethrown as messages about property naming. Command-line arguments take the same
 * dictionary-to-JSON path.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Web;
using System.Xml;
using System.Xml.Serialization;

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using JSONNetSerializer = Garbenia.EAC.AspNetJson.JSONNetSerializer;

namespace Garbenia.EAC.WebSerializer
{
    public class WebSerializer
    {
        /// <summary>
        /// Created in the constructor and used by the JSON, XML and query paths alike.
        /// </summary>
        private JSONNetSerializer _serializer;

        public WebSerializer()
        {
            _serializer = new JSONNetSerializer();
        }

        private SerializeFormat _format = SerializeFormat.Json;

        public SerializeFormat Format
        {
            get
            {
                return _format;
            }
            set
            {
                _format = value;
            }
        }

        public Dictionary<object, object> RequestQueryToDictionary(string data)
        {
            return Converters.RequestQueryToDictionary(data);
        }


        public string DictionaryToJson(Dictionary<object, object> data)
        {
            return Converters.DictionaryToJson(data);
        }

        /// <summary>
        /// Command-line values go to JSON without comma splitting, so each value stays a string and
        /// positional arguments become a JSON array under "options".
        /// </summary>
        public T DeserializeCommandLine<T>(string[] args) where T : class
        {
            var dict = Converters.CommandLineToDictionary(args);

            var json = DictionaryToJson(dict);

            return Deserialize<T>(json, SerializeFormat.Json);
        }

        public T DeserializeCommandLine<T>(string[] args, string optionalArgsName) where T : class
        {
            var dict = Converters.CommandLineToDictionary(args, optionalArgsName);

            var json = DictionaryToJson(dict);

            return Deserialize<T>(json, SerializeFormat.Json);
        }

        public string Serialize(object o)
        {
            return Serialize(o, SerializeFormat.Json);
        }

        public string Serialize(object o, SerializeFormat format)
        {
            return Serialize(o, format, Encoding.UTF8);
        }

        /// <summary>
        /// The encoding reaches only XML output; JSON and query text ignore it.
        /// </summary>
        public string Serialize(object o, SerializeFormat format, Encoding encoding)
        {
            switch (format)
            {
                case SerializeFormat.Json:
                    return _serializer.Serialize(o);
                case SerializeFormat.Xml:
                    return _serializer.XmlSerialize(o, encoding);
                case SerializeFormat.RequestQuery:
                    return RequestQuerySerialize(o);
                default:
                    throw new Exception("Serializer doesn't support " + format.ToString());
            }
        }

        /// <summary>
        /// Names are matched case-insensitively. An empty, null or unknown name falls back to XML,
        /// so "JSON" picks JSON but "js" gives XML.
        /// </summary>
        public string Serialize(object o, string serializeFormat)
        {
            if (string.IsNullOrEmpty(serializeFormat))
                return Serialize(o, SerializeFormat.Xml);

            if (serializeFormat.ToLower() == "json")
                return Serialize(o, SerializeFormat.Json);
            else if (serializeFormat.ToLower() == "xml")
                return Serialize(o, SerializeFormat.Xml);
            else if (serializeFormat.ToLower() == "requestquery")
                return Serialize(o, SerializeFormat.RequestQuery);

            return Serialize(o, SerializeFormat.Xml);
        }

        /// <summary>
        /// parseCommaSeparatedArrays matters only for query text, and it defaults to true here,
        /// unlike in DictionaryToJson.
        /// </summary>
        public T Deserialize<T>(string s, SerializeFormat format, bool parseCommaSeparatedArrays = true) where T : class
        {
            switch (format)
            {
                case SerializeFormat.Json:
                    return _serializer.Deserialize<T>(s);
                case SerializeFormat.Xml:
                    // XML is read as a WebSerializerXmlContainer<T>, so the document is expected
                    // in that wrapper's shape, and the object is taken from its Xml property.
                    var xmlContainer = _serializer.XmlDeserialize<WebSerializerXmlContainer<T>>(s);
                    return xmlContainer.Xml;
                case SerializeFormat.RequestQuery:
                    return RequestQueryDeserialize<T>(s, parseCommaSeparatedArrays);
                default:
                    throw new Exception("Deserializer doesn't support " + format.ToString());
            }
        }

        public T Deserialize<T>(string s) where T : class
        {
            return Deserialize<T>(s, SerializeFormat.Json);
        }

        /// <summary>
        /// The node is turned into text by XmlSerialize, and that text is handed to the JSON
        /// deserializer.
        /// </summary>
        public T Deserialize<T>(XmlNode xml) where T : class
        {
            return _serializer.Deserialize<T>(_serializer.XmlSerialize(xml));
        }

        /// <summary>
        /// Because output goes through JSON, query names follow the JSON property names and nested
        /// objects come out as dotted names.
        /// </summary>
        private string RequestQuerySerialize(object o)
        {
            return Converters.JsonToRequestQuery(_serializer.Serialize(o));
        }

        /// <summary>
        /// Query text becomes a nested dictionary, then JSON using the plural-name and comma array
        /// rule, then the typed object.
        /// </summary>
        private T RequestQueryDeserialize<T>(string s, bool parseCommaSeparatedArrays = true) where T : class
        {
            var dict = Converters.RequestQueryToDictionary(s);
            var json = Converters.DictionaryToJson(dict, parseCommaSeparatedArrays);

            try
            {
                return _serializer.Deserialize<T>(json);
            }
            catch (Exception ex)
            {
                // The inner exception's message is preferred when there is one, and it is matched
                // by its start or content to choose a plainer rethrown explanation.
                var message = ex.Message;

                if (ex.InnerException != null)
                    message = ex.InnerException.Message;

                if (message.StartsWith("Requested value"))
                    throw new Exception("Error parsing enumerated property. " + message);


                if (message.StartsWith("Could not convert string to"))
                {
                    var typetrack = (message.IndexOf(":", System.StringComparison.OrdinalIgnoreCase) + 2);
                    var innertypetrack = message.IndexOf('.', typetrack);
                    var valueType = message.Substring(typetrack, innertypetrack - typetrack);

                    var nametrack = message.IndexOf('\'', innertypetrack) + 1;
                    var innertrack = message.IndexOf('\'', nametrack);
                    var valueName = message.Substring(nametrack, innertrack - nametrack);

                    throw new Exception("Unable to properly parse the value for the property '" + valueName + "': '" + valueType + "'");
                }

                if (message == "Null object cannot be converted to a value type.")
                    throw new Exception(message);

                // The message is HTML-encoded before it goes into the final exception text.
                message = HttpUtility.HtmlEncode(message);

                // Single quotes that HtmlEncode turned into "&#39;" are shown as double quotes.
                message = message.Replace("&#39;", "\"");

                // A message mentioning "Collections" is taken to mean that an array was expected,
                // and the text points back to the plural-name and comma rule in DictionaryToJson.
                // Every other failure gets the comma explanation.
                if (message.Contains("Collections"))
                    throw new Exception("Items intended to be arrays must have an 's' or 'es' (but NOT 'ss') as the last character of their Name field,or must contain a comma as the items separator to denote an array.  If you have named your property correctly, then maybe this error message will help: " + message);

                throw new Exception("Items intended to NOT be arrays cannot include a comma in their string, as a comma is a special character.  If the string does not contain this error, then maybe this error message will help: " + message);
            }
        }

        /// <summary>
        /// Prefixes each "&amp;"-separated pair with bindValue and a dot, so "a=1&amp;b=2" with
        /// "user" gives "user.a=1&amp;user.b=2", which RequestQueryToDictionary then nests under
        /// "user". An empty input gives just "user.".
        /// </summary>
        public string BindRequestQuery(string input, string bindValue)
        {
            var requestQuery = string.Empty;

            var substring = input.Split('&');

            foreach (var s in substring)
                requestQuery = requestQuery + "&" + bindValue + "." + s;

            return requestQuery.TrimStart('&');
        }

        public string UnbindRequestQuery(string input, string unbindValue)
        {
            throw new NotImplementedException("UnwrapRequestQuery not written yet!");
        }

        /// <summary>
        /// Only JSON is produced; any other format returns the literal text "Unsupported format"
        /// instead of throwing.
        /// </summary>
        public string SerializeDictionary(Dictionary<object, object> data, SerializeFormat serializeFormat)
        {
            var returnValue = "Unsupported format";

            if (serializeFormat == SerializeFormat.Json)
                returnValue = DictionaryToJson(data);

            return returnValue;
        }
    }
}
