/*
 * Front end that routes serialize and deserialize calls by SerializeFormat to JSONNetSerializer or
 * to Converters. Json, CamelCase and SnakeCase differ only in the naming strategy. Xml wraps data
 * in an element named Xml and unwraps it through WebSerializerXmlContainer<T>. RequestQuery goes
 * from object to JSON to query string, and back through a dictionary tree and its JSON.
 * Command-line binding parses args into that same tree, writes JSON and deserializes it as T.
 */
using System;
using System.Xml;
using System.Collections.Generic;
using Newtonsoft.Json.Serialization;

namespace Garbenia.EAC.AspNetJson
{
    /// <summary>
    /// After XML is read back without its root, the element named Xml lands on this property.
    /// </summary>
    public class WebSerializerXmlContainer<T>
    {
        public T Xml { get; set; }
    }

    public class WebSerializer
    {
        /// <summary>
        /// Shared by every format in this class; created once in the constructor.
        /// </summary>
        private JSONNetSerializer _serializer;
        /// <summary>
        /// Format is stored but nothing in this class reads it; each call takes its format explicitly.
        /// </summary>
        private SerializeFormat _format = SerializeFormat.Json;

        public WebSerializer()
        {
            _serializer = new JSONNetSerializer();            
        }

        public SerializeFormat Format
        { 
            get { return _format; }
            set { _format = value; }
        }

        /// <summary>
        /// Thin pass-throughs that expose the internal Converters methods.
        /// </summary>
        public Dictionary<object, object> RequestQueryToDictionary(string data)
        {
            return Converters.RequestQueryToDictionary(data);
        }

        public string DictionaryToJson(Dictionary<object, object> data)
        {
            return Converters.DictionaryToJson(data);
        }

        /// <summary>
        /// E.g. ["-Name","x","-Ids","1"] becomes {"Name":"x","Ids":["1"]} before binding, since
        /// only Ids ends in a plural s.
        /// </summary>
        public T DeserializeCommandLine<T>(string[] args)
        {
            Dictionary<object, object> values = Converters.CommandLineToDictionary(args);            
            string json = this.DictionaryToJson(values);
            return this.Deserialize<T>(json, SerializeFormat.Json);
        }

        public T DeserializeCommandLine<T>(string[] args, string optionalArgsName)
        {
            Dictionary<object, object> values = Converters.CommandLineToDictionary(args, optionalArgsName);
            string json = this.DictionaryToJson(values);
            return this.Deserialize<T>(json, SerializeFormat.Json);
        }

        public string Serialize(object o, SerializeFormat format)
        {
            return Serialize(o, format, System.Text.Encoding.UTF8); 
        }

        /// <summary>
        /// The encoding only names the XML declaration; other formats ignore it.
        /// </summary>
        public string Serialize(object o, SerializeFormat format, System.Text.Encoding encoding)
        {
            switch (format) 
            { 
                case SerializeFormat.Json: 
                    return _serializer.Serialize(o); 
                case SerializeFormat.Xml:
                    return _serializer.XmlSerialize(o, encoding);
                case SerializeFormat.RequestQuery:
                    return RequestQuerySerialize(o);
                case SerializeFormat.CamelCase:
                    return _serializer.Serialize(o, new CamelCaseNamingStrategy());
                case SerializeFormat.SnakeCase:
                    return _serializer.Serialize(o, new SnakeCaseNamingStrategy());
                default: 
                    throw new Exception(string.Format("Serializer doesn't support {0}",format.ToString())); 
            }
        }

        /// <summary>
        /// Compares names case-insensitively; json, xml and requestquery are recognized, and
        /// anything else, including null or empty, gives Xml.
        /// </summary>
        public string Serialize(object o, string serializeFormat)
        {
            if (string.IsNullOrEmpty(serializeFormat))
                return this.Serialize(o, SerializeFormat.Xml); 
            else if (serializeFormat.ToLower() == "json") 
                return this.Serialize(o, SerializeFormat.Json); 
            else if (serializeFormat.ToLower() == "xml") 
                return this.Serialize(o, SerializeFormat.Xml);
            else if (serializeFormat.ToLower() == "requestquery")
                return this.Serialize(o, SerializeFormat.RequestQuery);
            else
                return this.Serialize(o, SerializeFormat.Xml);
        }

        /// <summary>
        /// Each case mirrors Serialize for the same format.
        /// </summary>
        public T Deserialize<T>(string s, SerializeFormat format)
        {
			switch (format) 
			{ 				
				case SerializeFormat.Json: 
					return _serializer.Deserialize<T>(s); 
				case SerializeFormat.Xml: 
					// Reads the document as a container and returns its Xml property, undoing the
					// wrapper that XmlSerialize adds.
					return _serializer.XmlDeserialize<WebSerializerXmlContainer<T>>(s).Xml; 
                case SerializeFormat.RequestQuery:
                    return this.RequestQueryDeserialize<T>(s);
                case SerializeFormat.CamelCase:
                    return _serializer.Deserialize<T>(s, new CamelCaseNamingStrategy());
                case SerializeFormat.SnakeCase:
                    return _serializer.Deserialize<T>(s, new SnakeCaseNamingStrategy());
				default: 
					throw new Exception(string.Format("Deserializer doesn't support {0}",format.ToString())); 
			}           
        }

        /// <summary>
        /// Unlike the Xml format, no Xml wrapper is expected: the root element's children map
        /// straight onto T.
        /// </summary>
        public T Deserialize<T>(XmlNode xml)
        {
            return _serializer.Deserialize<T>
                (_serializer.XmlSerialize(xml));
        }

        /// <summary>
        /// Serializes with declared member names, so query names match the members before
        /// flattening.
        /// </summary>
        private string RequestQuerySerialize(object o)
        {
            string js = _serializer.Serialize(o);
            return Converters.JsonToRequestQuery(js);
        }

        /// <summary>
        /// Array detection follows DictionaryToJson's plural-name and comma rules; a failure is
        /// rethrown with a hint chosen by whether its message mentions Collections.
        /// </summary>
        private T RequestQueryDeserialize<T>(string s)
        {
            Dictionary<object, object> d = Converters.RequestQueryToDictionary(s);
            string js = Converters.DictionaryToJson(d);
            try
            {
                return _serializer.Deserialize<T>(js);
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("Collections"))
                {
                    throw new Exception("Items intended to be arrays must have an 's' or 'es' (but NOT 'ss') as the last character of their Name field,"
                    + "or must contain a comma as the items separator to denote an array.  If you have named your property correctly, then maybe this error message will help: " + ex.Message);
                }
                else
                {
                    throw new Exception("Items intended to NOT be arrays cannot include a comma in their string, as a comma is a special character.  If the string does not contain this error, then maybe this error message will help: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Prefixes every &amp;-separated pair, e.g. ("a=1&amp;b=2","p") gives "p.a=1&amp;p.b=2",
        /// which reads back nested under p; an empty input gives "p.".
        /// </summary>
        public string BindRequestQuery(string input, string bindValue)
        {
            string result = string.Empty;
            string[] tokens = input.Split('&');
            foreach(string token in tokens)
            {
                result = string.Format("{0}&{1}.{2}", result, bindValue, token);
            }

            return result.TrimStart('&');
        }

        public string UnbindRequestQuery(string input, string unbindValue)
        {
            throw new NotImplementedException("UnwrapRequestQuery not written yet!");
        }

        /// <summary>
        /// Only Json is handled; any other format returns the text "Unsupported format" instead of
        /// throwing.
        /// </summary>
        public string SerializeDictionary(Dictionary<object, object> data, SerializeFormat serializeFormat)
        {
            string result = "Unsupported format";
            if (serializeFormat == SerializeFormat.Json) {
                result = Converters.DictionaryToJson(data);
            }
            return result;
        }
    }
}
