/*
 * Converts between flat name/value forms and JSON. Query strings and command-line arguments are
 * parsed into Dictionary<object, object> trees, where dotted names such as a.b become nested
 * dictionaries. DictionaryToJson writes such a tree as indented JSON and guesses which values are
 * arrays. JsonToRequestQuery walks JSON tokens the other way and flattens nested objects into
 * dotted names. WebSerializer chains these with Newtonsoft.Json to carry objects to and from query
 * strings and to bind command-line arguments to types.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using System.Collections.Specialized;
using System.Web;
using System.Linq;

namespace Garbenia.EAC.AspNetJson
{
    public class Converters
    {
        public Converters() { }
        /// <summary>
        /// Parses data as a query string into a tree, e.g. "a=1&amp;b.c=2" gives {a:"1",
        /// b:{c:"2"}}; a name repeated in the query keeps all its values joined by commas, which
        /// DictionaryToJson later reads as an array.
        /// </summary>
        internal static Dictionary<object, object> RequestQueryToDictionary(string data)
        {
            Dictionary<object, object> result = new Dictionary<object, object>();
            NameValueCollection qsData = System.Web.HttpUtility.ParseQueryString(data);
            foreach (string key in qsData.AllKeys)
            {
                // ParseQueryString files values without a name under a null key; those are
                // dropped.
                if (string.IsNullOrEmpty(key))
                    continue;

                if (key.Split('.').Length > 1)
                {
                    ParseSubString(result, key, qsData[key]);
                }
                else
                {
                    // A plain name that is already taken, e.g. a after a.b has made a a
                    // dictionary, is skipped silently.
                    try
                    {
                        result.Add(key, qsData[key]);
                    }
                    catch { }
                }
            }

            return result;
        }

         /// <summary>
         /// Each call consumes the first dotted segment, creating or reusing the nested dictionary
         /// under it, and recurses with the rest until one segment is left; e.g. "x.y.z" puts value
         /// at dict[x][y][z].
         /// </summary>
         private static void ParseSubString(Dictionary<object, object> dict, string substring, string value)
        {
            string[] subtokens = substring.Split('.');
            if (subtokens.Length > 1) 
            {
                Dictionary<object, object> tmpDict = new Dictionary<object, object>();
                try 
                {
                    // If the first segment already exists, its dictionary is reused. If it holds a
                    // plain string instead, that first value wins and the dotted key is ignored.
                    dict.Add(subtokens[0], tmpDict);
                } 
                catch 
                {
                    tmpDict = dict[subtokens[0]] as Dictionary<object, object>;
                    if (tmpDict == null)
                        return;
                }
                    
                // Joins the remaining segments back with dots, e.g. [x,y,z] gives "y.z"; the
                // leading dot from the first join is trimmed.
                string tmpSubString = string.Empty;
                for(int i = 1; i < subtokens.Length; i++)
                    tmpSubString = tmpSubString + "." + subtokens[i];

                tmpSubString = tmpSubString.TrimStart('.');

                ParseSubString(tmpDict, tmpSubString, value);
            }
            else 
            {
                // A final segment that already exists throws with the key named, e.g. a.b after
                // a.b.c has left a dictionary under b; RequestQueryToDictionary does not catch
                // this.
                try 
                {
                    dict.Add(substring, value);
                } 
                catch(Exception ex) 
                {
                    throw new Exception(string.Format("Error adding {0} to the dictionary, which should be unique.  Error: {1}", substring, ex.Message));
                }
            }        
        }

        /// <summary>
        /// The private overload passes one writer down the recursion, so nested dictionaries become
        /// nested objects in the same indented text.
        /// </summary>
        internal static string DictionaryToJson(Dictionary<object, object> dict)
        {
            return Converters.DictionaryToJson(dict, null, null, null);
        }

        private static string DictionaryToJson(Dictionary<object, object> dict, JsonWriter writer, StringBuilder builder, StringWriter swriter)
        {
            // Only the top-level call creates the writer and buffer; recursive calls get them
            // passed in, and their return value is ignored.
            if (writer == null) 
            {
                builder = new StringBuilder();
                swriter = new StringWriter(builder);
                writer = new JsonTextWriter(swriter);
                writer.Formatting = Formatting.Indented;
            }

            try 
            {
                writer.WriteStartObject(); //Unnamed object
                // Keys are cast to string in this loop; any other key type throws and ends in the
                // catch below.
                foreach(string _key in dict.Keys)
                {
                    // The kind is chosen by type name: a name containing "dictionary" recurses, a
                    // name containing "list" is read as List<object> and written as an array, and
                    // everything else is treated as text.
                    Type type = dict[_key].GetType();
                    if (type.Name.ToLower().Contains("dictionary"))
                    {
                        writer.WritePropertyName(_key);
                        DictionaryToJson(dict[_key] as Dictionary<object, object>, writer, builder, swriter);
                    }
                    else if (type.Name.ToLower().Contains("list"))
                    {
                        List<object> list = dict[_key] as List<object>;
                        writer.WritePropertyName(_key);
                        writer.WriteStartArray();
                        foreach (object item in list)
                            writer.WriteValue(item);
                        writer.WriteEndArray();
                    }
                    else
                    {
                        // Text is split on commas. A key ending in s but not in ss, as, is, os or
                        // us, or a value holding a comma, becomes an array: ids="1" gives ["1"],
                        // status="x" gives "x", tag="a,b" gives ["a","b"].
                        string[] values = dict[_key].ToString().Split(',');
                        bool pluralKey = _key.ToLower().EndsWith("s") || _key.ToLower().EndsWith("es");
                        if (pluralKey)
                        {
                            pluralKey = !_key.ToLower().EndsWith("ss") &&
                                        !_key.ToLower().EndsWith("as") &&
                                        !_key.ToLower().EndsWith("is") &&
                                        !_key.ToLower().EndsWith("os") &&
                                        !_key.ToLower().EndsWith("us");
                        }
                        bool isArray = pluralKey || dict[_key].ToString().Contains(',');

                        writer.WritePropertyName(_key);
                        if (values.Length > 1 | isArray)
                            writer.WriteStartArray();
                        foreach (string val in values)
                        {
                            writer.WriteValue(val);
                        }
                        if (values.Length > 1 | isArray)
                            writer.WriteEndArray();
                    }
                }
                writer.WriteEndObject();
            } catch (Exception ex) {
                Console.WriteLine(ex.Message);
            }

            return builder.ToString();
        }

        internal static string DictionaryToXml(Dictionary<object, object> dict)
        {
            return Converters.DictionaryToXml(dict, null, null, null);
        }

        private static string DictionaryToXml(Dictionary<object, object> dict, JsonWriter writer, StringBuilder builder, StringWriter swriter)
        {            
           return string.Empty;
        }

        /// <summary>
        /// Reads the JSON tokens in order and remembers the last property name. Scalars become
        /// "&amp;name=value", arrays a comma list, and nested objects go to
        /// JsonObjectToRequestQuery with that name as prefix. E.g. {"a":1,"b":{"c":2}} gives
        /// "a=1&amp;b.c=2"; the leading &amp; is trimmed at the end.
        /// </summary>
        internal static string JsonToRequestQuery(string json)
        {
            string result = string.Empty;
            StringReader tr = new StringReader(json);
            JsonTextReader jr = new JsonTextReader(tr);
            string tokenName = string.Empty;
            while (jr.Read())
            {
                if (jr.TokenType == JsonToken.PropertyName) 
                {
                    tokenName = jr.Value.ToString();
                } 
                else if (jr.TokenType == JsonToken.StartConstructor | jr.TokenType == JsonToken.EndConstructor) 
                {
                    continue;
                } 
                else if (jr.TokenType == JsonToken.StartArray) 
                {
                    // Arrays become one comma-joined parameter: {"ids":[1,2]} gives "ids=1,2".
                    // Names and values are URL-encoded.
                    result = string.Format("{0}&{1}=", result, HttpUtility.UrlEncode(tokenName));
                    // Steps from StartArray to the first element and appends each one until
                    // EndArray, so an empty array leaves "name=" with no value.
                    jr.Read();
                    while (jr.TokenType != JsonToken.EndArray) 
                    {
                        result = string.Format("{0}{1},", result, HttpUtility.UrlEncode(Convert.ToString(jr.Value)));
                        jr.Read();
                    }
                    result = result.TrimEnd(',');
                }
                else if (jr.TokenType != JsonToken.EndArray) 
                {
                    if (jr.TokenType == JsonToken.StartObject)
                    {
                        // Depth 0 is the root object, which adds no prefix.
                        if (jr.Depth > 0)
                            result = Converters.JsonObjectToRequestQuery(tokenName, jr.Depth, result, tr, jr);
                    }
                    else 
                    {
                        // Scalars and nulls land here; a null value gives "name=" because
                        // Convert.ToString(null) returns an empty string.
                        if (jr.TokenType != JsonToken.EndObject)
                            result = string.Format("{0}&{1}={2}", result, HttpUtility.UrlEncode(tokenName), HttpUtility.UrlEncode(Convert.ToString(jr.Value)));                        
                    }
                    
                }            
            }        
            return result.TrimStart('&');
        }

        /// <summary>
        /// Consumes the rest of one nested object from the shared reader, writing
        /// "prefix.name=value", and returns at its EndObject so the caller continues after it;
        /// depth is this object's own depth, so only deeper objects recurse with the prefix
        /// extended.
        /// </summary>
        internal static string JsonObjectToRequestQuery(string tokenName, int depth, string result, StringReader sr, JsonTextReader reader)
        {
            string lastTokenName = string.Empty;
            while (reader.Read())
            {
                if (reader.TokenType == JsonToken.PropertyName) 
                {
                    // The following value token writes "&prefix.name=value". E.g. {"a":{"b":1}}
                    // gives "a.b=1".
                    lastTokenName = reader.Value.ToString();
                } 
                else if (reader.TokenType == JsonToken.StartConstructor | reader.TokenType == JsonToken.EndConstructor) 
                {
                    continue;
                } 
                else if (reader.TokenType == JsonToken.StartArray) 
                {
                    result = string.Format("{0}&{1}.{2}=", result, HttpUtility.UrlEncode(tokenName), HttpUtility.UrlEncode(lastTokenName));
                    reader.Read();
                    while (reader.TokenType != JsonToken.EndArray) 
                    {
                        result = string.Format("{0}{1},", result, HttpUtility.UrlEncode(Convert.ToString(reader.Value)));
                        reader.Read();
                    }
                    result = result.TrimEnd(',');
                } 
                else 
                {
                    if (reader.TokenType == JsonToken.EndArray)
                    {
                        return result;
                    }
                    else if (reader.TokenType == JsonToken.StartObject)
                    {
                        if (reader.Depth > depth)
                        {
                            // Deeper objects add the last property name to the prefix, so
                            // {"a":{"b":{"c":1}}} gives "a.b.c=1".
                            result = Converters.JsonObjectToRequestQuery(tokenName + "." + lastTokenName, reader.Depth, result, sr, reader);                            
                        }                        
                    }
                    else 
                    {
                        if (reader.TokenType == JsonToken.EndObject)
                            return result;
                        else
                            result = string.Format("{0}&{1}.{2}={3}", result, HttpUtility.UrlEncode(tokenName), HttpUtility.UrlEncode(lastTokenName), HttpUtility.UrlEncode(Convert.ToString(reader.Value)));
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// Non-switch arguments are collected under the key "options".
        /// </summary>
        internal static Dictionary<object, object> CommandLineToDictionary(string[] args)
        {
            return Converters.CommandLineToDictionary(args, "options");
        }

        /// <summary>
        /// Walks args two at a time. "-name value" and "/name value" take the next argument as the
        /// value, while "-name=value", "/name=value" and loose arguments step back with i-- so the
        /// loop moves on by one. E.g. ["-a","1","/b=2","x"] gives {a:"1", b:"2", options:["x"]}. A
        /// name given twice throws from Dictionary.Add.
        /// </summary>
        internal static Dictionary<object, object> CommandLineToDictionary(string[] args, string optionalArgsName)
        {
            Dictionary<object, object> result = new Dictionary<object, object>();
            for (int i = 0; i < args.Length; i += 2)
            {
                // The length check is always true here. A "-name" given as the last argument gets
                // an empty value.
                if (args[i].StartsWith("-") && args.Length > i)
                {
                    // Only the first = separates name from value; the rest are joined back, e.g.
                    // "-q=a=b" gives q="a=b".
                    if (args[i].Contains("="))
                    {
                        string[] split = args[i].Split('=');
                        string value = string.Empty;
                        for (int j = 1; j < split.Length; j++)
                        {
                            value = value + "=" + split[j];
                        }
                        result.Add(split[0].TrimStart('-'), value.TrimStart('='));
                        i--;
                    }
                    else
                    {
                        result.Add(args[i].TrimStart('-'), args.Length > i + 1 ? args[i + 1].TrimStart('=') : string.Empty);
                    }
                }
                // A "/name" needs a following value that is not empty; the last argument is a
                // switch only in its "/name=value" form.
                else if (args[i].StartsWith("/") && (args.Length > i + 1 ? !string.IsNullOrEmpty(args[i + 1]) : args[i].Contains("=")))
                {
                    if (args[i].Contains("="))
                    {
                        string[] split = args[i].Split('=');
                        string value = string.Empty;
                        for (int j = 1; j < split.Length; j++)
                        {
                            value = value + "=" + split[j];
                        }
                        result.Add(split[0].TrimStart('/'), value.TrimStart('='));
                        i--;
                    }
                    else
                    {
                        result.Add(args[i].TrimStart('/'), args[i + 1].TrimStart('='));
                    }                    
                }
                else 
                {                    
                    // The first loose argument finds no list, so indexing throws
                    // KeyNotFoundException and the catch creates and stores the list; later ones
                    // append to it.
                    List<object> options = null;
                    try
                    {
                        options = result[optionalArgsName] as List<object>;
                        options.Add(args[i]);
                    }
                    catch
                    {
                        options = new List<object>();
                        options.Add(args[i]);
                        result.Add(optionalArgsName, options);
                    }
                    i--;
                }
            }
            return result;
        }        
    }
}
