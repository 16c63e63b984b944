/*
 * Declares JSON serializer, converter, reader and writer contracts, and JSONNetSerializer, which
 * serializes through Newtonsoft.Json with an optional naming strategy for property names. XML is
 * reached only by converting through JSON in both directions, so element layout follows JSON.NET's
 * JSON-to-XML mapping. The two XmlSerialize overloads undo each other for the Xml wrapper and for
 * empty arrays.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using System.Xml.Serialization;

namespace Garbenia.EAC.AspNetJson
{
    public interface IJSONSerializer
    {
        T Deserialize<T>(string jsonString);
        object Deserialize(string jsonString, Type expectedType);
        T[] DeserializeArray<T>(string jsonString);
        string Serialize(object target);
        string Serialize(object target, params IJSONConverter[] converters);
        void Serialize(object target, TextWriter writer, params IJSONConverter[] converters);
    }

    public interface IJSONConverter
    {
        bool CanHandle(Type type);
        object ReadJson(IJSONReader reader, Type objectType);
        void Write(IJSONWriter writer, object value);
    }

    public interface IJSONReader
    {
        int Depth { get; }
        char QuoteChar { get; }
        object Value { get; }
        Type ValueType { get; }

        void Close();
        bool Read();
        void Skip();
    }

    public interface IJSONWriter
    {
        void WriteEnd();
        void WriteEndArray();
        void WriteEndObject();
        void WriteNull();
        void WritePropertyName(string name);
        void WriteRaw(string javaScript);
        void WriteStartArray();
        void WriteStartObject();
        void WriteUndefined();
        void WriteValue(bool value);
        void WriteValue(DateTime value);
        void WriteValue(decimal value);
        void WriteValue(float value);
        void WriteValue(int value);
        void WriteValue(long value);
        void WriteValue(object value);
        void WriteValue(short value);
        void WriteValue(string value);
    }

    /// <summary>
    /// The Newtonsoft-backed serializer both WebSerializers use. XML goes through JSON: the object
    /// is written under an element named Xml, arrays carry json:Array so a list of one item reads
    /// back as a list, and an empty array, which would leave no element, stands as one marked empty.
    /// </summary>
    public class JSONNetSerializer
    {
        /// <summary>
        /// Name of the document element written around the Xml property; reading back omits it.
        /// </summary>
        private const string XmlRootName = "WebSerializerXmlContainer";
        /// <summary>
        /// A leading @ makes JSON.NET write an XML attribute, so an empty array becomes an element
        /// with emptyArray="true", which XmlSerialize(XmlNode) looks for.
        /// </summary>
        private const string EmptyArray = "@emptyArray";

        public string Serialize(object o, NamingStrategy naming = null)
        {
            // A null strategy keeps member names as declared.
            return JsonConvert.SerializeObject(o, Settings(naming));
        }

        public T Deserialize<T>(string s, NamingStrategy naming = null)
        {
            return JsonConvert.DeserializeObject<T>(s, Settings(naming));
        }

        public string XmlSerialize(object o, Encoding encoding)
        {
            // Wrapping in an anonymous object gives the single root property DeserializeXmlNode
            // needs, e.g. <WebSerializerXmlContainer><Xml>...</Xml></WebSerializerXmlContainer>.
            JObject payload = JObject.Parse(Serialize(new { Xml = o }));
            // ToList snapshots the empty arrays before replacing them, since changing the tree
            // would disturb the Descendants enumeration.
            foreach (JArray empty in payload.Descendants().OfType<JArray>().Where(a => !a.HasValues).ToList())
                empty.Replace(new JObject { [EmptyArray] = true });
            XmlDocument doc = JsonConvert.DeserializeXmlNode(payload.ToString(Newtonsoft.Json.Formatting.None), XmlRootName, true);
            // The declaration names the encoding, but the result is a string, so whoever writes it
            // out must use that encoding.
            doc.InsertBefore(doc.CreateXmlDeclaration("1.0", encoding.WebName, null), doc.DocumentElement);
            return doc.OuterXml;
        }

        public T XmlDeserialize<T>(string s)
        {
            // WebSerializer passes WebSerializerXmlContainer<T> here, so once the root is dropped
            // the Xml element fills its Xml property.
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(s);
            return Deserialize<T>(XmlSerialize(doc));
        }

        /// <summary>
        /// Returns the node (a document: its root element) as JSON, without that element's name; an
        /// element marked empty is an empty array again.
        /// </summary>
        public string XmlSerialize(XmlNode node)
        {
            JToken payload = JToken.Parse(JsonConvert.SerializeXmlNode((node as XmlDocument)?.DocumentElement ?? node, Newtonsoft.Json.Formatting.None, true));
            // A scalar has no descendants and is returned as it is.
            if (payload is JContainer container)
                foreach (JObject empty in container.Descendants().OfType<JObject>().Where(o => o.Count == 1 && o[EmptyArray] != null).ToList())
                    empty.Replace(new JArray());
            return payload.ToString(Newtonsoft.Json.Formatting.None);
        }

        private static JsonSerializerSettings Settings(NamingStrategy naming)
        {
            // A new resolver per call keeps each call's naming strategy separate from the others.
            return new JsonSerializerSettings { ContractResolver = new DefaultContractResolver { NamingStrategy = naming } };
        }
    }
}
