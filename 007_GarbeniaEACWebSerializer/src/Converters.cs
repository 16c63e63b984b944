/*
 * Converts between URL query strings, nested string-keyed dictionaries and JSON text, and turns
 * command-line arguments into the same dictionary shape. A query is parsed into a dictionary in
 * which dotted names such as "a.b=1" become nested dictionaries. DictionaryToJson then walks that
 * dictionary with one shared Newtonsoft writer to produce indented JSON. In the other direction,
 * JsonToRequestQuery reads JSON tokens in order and hands each nested object to
 * JsonObjectToRequestQuery, which shares the same reader and the growing result string and
 * flattens names back to dotted form.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;

using Newtonsoft.Json;

namespace Garbenia.EAC.WebSerializer
{
    public class Converters
    {
        /// <summary>
        /// HttpUtility.ParseQueryString has already URL-decoded names and values and joined
        /// repeated names with commas, so each name arrives once here. A dotted name such as
        /// "user.name=Bob" becomes dict["user"]["name"] = "Bob", while a plain name stores its
        /// string value directly.
        /// </summary>
        internal static Dictionary<object, object> RequestQueryToDictionary(string data)
        {
            var dict = new Dictionary<object, object>();
            var query = HttpUtility.ParseQueryString(data);

            foreach (var key in query.AllKeys)
            {
                // A part with no "=", such as a bare "flag", has no name and is dropped.
                if (string.IsNullOrEmpty(key))
                    continue;

                if (key.Split('.').Length > 1)
                    ParseSubString(dict, key, query[key]);
                else
                {
                    // A plain name can clash only with the head of a dotted name handled earlier:
                    // for "a.b=1&a=2" the first name made "a" a dictionary, so this Add throws and
                    // the plain value is dropped.
                    try
                    {
                        dict.Add(key, query[key]);
                    }
                    catch
                    {

                    }
                }
            }
            return dict;
        }

        /// <summary>
        /// Walks one dotted name a level at a time, peeling off the first segment, finding or
        /// creating the child dictionary for it, and recursing with the rest until one segment is
        /// left, which receives the value. For "a.b.c" it sets dict["a"]["b"]["c"] = value, reusing
        /// dict["a"] if an earlier name like "a.x" already created it.
        /// </summary>
        private static void ParseSubString(Dictionary<object, object> dict, string substring, string value)
        {
            var split = substring.Split('.');

            if (split.Length > 1)
            {
                Dictionary<object, object> subDict = new Dictionary<object, object>();

                try
                {
                    dict.Add(split[0], subDict);
                }
                catch
                {
                    // If the existing entry is a plain value and not a dictionary, that first value
                    // wins and the dotted key is ignored.
                    subDict = dict[split[0]] as Dictionary<object, object>;
                    if (subDict == null)
                        return;
                }

                // Rejoins the remaining segments: for "a.b.c" the loop builds ".b.c" and the trim
                // leaves "b.c".
                var joinedString = string.Empty;

                for (var i = 1; i < split.Length; i++)
                    joinedString = joinedString + '.' + split[i];

                joinedString = joinedString.TrimStart('.');

                ParseSubString(subDict, joinedString, value);
            }
            else
            {
                // With a single segment left, a name that already exists at this level throws. For
                // "a.b.c=1&a.b=2" the second name finds "b" already holding a dictionary, and the
                // error reaches RequestQueryToDictionary's caller.
                try
                {
                    dict.Add(substring, value);
                }
                catch (Exception ex)
                {
                    throw new Exception(string.Format("Error adding {0} to the dictionary, which should be unique.  Error: {1}", substring, ex.Message));
                }
            }
        }

        internal static string DictionaryToJson(Dictionary<object, object> dict, bool parseCommaSeparatedArrays = false)
        {
            return DictionaryToJson(dict, null, null, null, parseCommaSeparatedArrays);
        }

        /// <summary>
        /// The public overload passes a null writer, so only the outermost call creates the builder
        /// and writer. Nested dictionaries reuse them, and their return values are ignored; only
        /// the outer call's builder text is the result.
        /// </summary>
        private static string DictionaryToJson(Dictionary<object, object> dict, JsonWriter writer, StringBuilder builder, StringWriter swriter, bool parseCommaSeparatedArrays = false)
        {
            if (writer == null)
            {
                builder = new StringBuilder();
                swriter = new StringWriter(builder);

                writer = new JsonTextWriter(swriter);
                writer.Formatting = Formatting.Indented;
            }

            try
            {
                writer.WriteStartObject();

                foreach (string key in dict.Keys)
                {
                    // The branch is chosen by runtime type name: Dictionary`2 contains
                    // "dictionary" and List`1 contains "list". That covers the nested dictionaries
                    // from query parsing and the positional-argument list from
                    // CommandLineToDictionary.
                    var valueType = dict[key].GetType();

                    if (valueType.Name.ToLower().Contains("dictionary"))
                    {
                        writer.WritePropertyName(key);
                        DictionaryToJson(dict[key] as Dictionary<object, object>, writer, builder, swriter, parseCommaSeparatedArrays);
                    }
                    else if (valueType.Name.ToLower().Contains("list"))
                    {
                        var list = dict[key] as List<object>;

                        writer.WritePropertyName(key);
                        writer.WriteStartArray();

                        foreach (var item in list)
                            writer.WriteValue(item);

                        writer.WriteEndArray();
                    }
                    else
                    {
                        // Without the comma option every plain value is written as one JSON
                        // string, so "1" stays the string "1" rather than the number 1.
                        var values = new string[] { dict[key].ToString() };

                        var keyIsList = false;

                        if (parseCommaSeparatedArrays)
                        {
                            // The split always runs, so "a,b" becomes two items even under a
                            // singular key. A key is treated as plural when it ends in "s" but not
                            // in "ss", "as", "is", "os", "us" or "https". Examples: "tags=red"
                            // gives ["red"], "status=ok" stays "ok", "address=x" stays "x", and
                            // "name=a,b" gives ["a","b"].
                            values = dict[key].ToString().Split(',');
                            keyIsList = (((key.ToLower().EndsWith("s") || key.ToLower().EndsWith("es"))
                                        && !(key.ToLower().EndsWith("ss")
                                        || key.ToLower().EndsWith("as")
                                        || key.ToLower().EndsWith("is")
                                        || key.ToLower().EndsWith("os")
                                        || key.ToLower().EndsWith("https")
                                        || key.ToLower().EndsWith("us"))) || dict[key].ToString().Contains(','));
                        }


                        writer.WritePropertyName(key);

                        // A single value is written bare unless the key looked plural, in which
                        // case it is wrapped as a one-item array.
                        if (values.Length > 1 || keyIsList)
                            writer.WriteStartArray();

                        foreach (var v in values)
                            writer.WriteValue(v);

                        if (values.Length > 1 || keyIsList)
                            writer.WriteEndArray();
                    }
                }

                writer.WriteEndObject();
            }
            catch (Exception ex)
            {
                // Any exception while writing, such as a non-string key failing the string cast in
                // the foreach or a null value failing GetType, is only printed, and the JSON built
                // so far is still returned.
                Console.WriteLine(ex.Message);
            }

            return builder.ToString();
        }

        internal static string DictionaryToXml(Dictionary<object, object> dict)
        {
            return DictionaryToXml(dict, null, null, null);
        }

        private static string DictionaryToXml(Dictionary<object, object> dict, JsonWriter writer, StringBuilder builder, StringWriter swriter)
        {
            return string.Empty;
        }

        /// <summary>
        /// Each property name is remembered until its value token arrives. Scalars become
        /// "&amp;name=value", arrays become "&amp;name=v1,v2", and nested objects are handed to
        /// JsonObjectToRequestQuery, which advances the same reader past them. Example:
        /// {"a":1,"b":{"c":"x"},"d":[1,2]} gives "a=1&amp;b.c=x&amp;d=1,2".
        /// </summary>
        internal static string JsonToRequestQuery(string json)
        {
            var result = string.Empty;

            // begin reading json with jsonreader            
            var sr = new StringReader(json);
            var reader = new JsonTextReader(sr);

            var valueName = string.Empty;

            while (reader.Read())
            {
                if (reader.TokenType == JsonToken.PropertyName)
                {
                    valueName = reader.Value.ToString();
                    continue;
                }

                if (reader.TokenType == JsonToken.StartConstructor || reader.TokenType == JsonToken.EndConstructor)
                    continue;

                if (reader.TokenType == JsonToken.StartArray)
                {
                    // Names and array items are URL-encoded; a comma inside an item still reads back
                    // as a separator.
                    result += string.Format("&{0}=", HttpUtility.UrlEncode(valueName));

                    // The inner loop reads items until EndArray, so the array's closing token is
                    // consumed here. An empty array leaves just "name=". TrimEnd removes only the
                    // separator after the last item, because encoded items carry no raw comma.
                    reader.Read();

                    while (reader.TokenType != JsonToken.EndArray)
                    {
                        result += string.Format("{0},", HttpUtility.UrlEncode(reader.Value?.ToString()));

                        reader.Read();
                    }

                    result = result.TrimEnd(',');
                    continue;
                }

                if (reader.TokenType == JsonToken.EndArray)
                    continue;

                if (reader.TokenType == JsonToken.StartObject)
                {
                    // The root object sits at depth 0 and needs no prefix; only objects inside it
                    // are flattened under a dotted name.
                    if (reader.Depth > 0)
                        result = JsonObjectToRequestQuery(valueName, reader.Depth, result, sr, reader);

                    continue;
                }

                if (reader.TokenType == JsonToken.EndObject)
                    continue;

                // Numbers and booleans are written through ToString, so 1 becomes "1". The leading
                // "&" of the first pair is removed at the end.
                var value = HttpUtility.UrlEncode(reader.Value?.ToString());

                result += string.Format("&{0}={1}", HttpUtility.UrlEncode(valueName), value);
            }

            return result.TrimStart('&');
        }

        /// <summary>
        /// Consumes one nested object from the shared reader, prefixing each name with tokenName,
        /// and returns the extended result once the object's EndObject is read, so the caller
        /// resumes after it. Deeper objects recurse with a longer prefix: {"b":{"c":{"d":1}}} gives
        /// "&amp;b.c.d=1".
        /// </summary>
        internal static string JsonObjectToRequestQuery(string tokenName, int depth, string result, StringReader sr, JsonTextReader reader)
        {
            var valueName = string.Empty;

            while (reader.Read())
            {
                if (reader.TokenType == JsonToken.PropertyName)
                {
                    // The following value token writes "&prefix.name=value".
                    valueName = reader.Value.ToString();
                    continue;
                }

                if (reader.TokenType == JsonToken.StartConstructor || reader.TokenType == JsonToken.EndConstructor)
                    continue;

                if (reader.TokenType == JsonToken.StartArray)
                {
                    // An array inside the object uses the same comma-joined form as at the top
                    // level, under the dotted name.
                    result += string.Format("&{0}.{1}=", HttpUtility.UrlEncode(tokenName), HttpUtility.UrlEncode(valueName));

                    reader.Read();

                    while (reader.TokenType != JsonToken.EndArray)
                    {
                        result += string.Format("{0},", HttpUtility.UrlEncode(reader.Value?.ToString()));

                        reader.Read();
                    }

                    result = result.TrimEnd(',');

                    continue;
                }

                if (reader.TokenType == JsonToken.EndArray)
                    return result;

                if (reader.TokenType == JsonToken.StartObject)
                {
                    if (reader.Depth > depth)
                        result = JsonObjectToRequestQuery(tokenName + "." + valueName, reader.Depth, result, sr, reader);

                    continue;
                }

                if (reader.TokenType == JsonToken.EndObject)
                    return result;

                var value = HttpUtility.UrlEncode(reader.Value?.ToString());

                result += string.Format("&{0}.{1}={2}", HttpUtility.UrlEncode(tokenName), HttpUtility.UrlEncode(valueName), value);
            }
            return result;
        }

        /// <summary>
        /// Positional arguments are collected under the key "options".
        /// </summary>
        internal static Dictionary<object, object> CommandLineToDictionary(string[] args)
        {
            return CommandLineToDictionary(args, "options");
        }

        /// <summary>
        /// "-name value", "-name=value", "/name value" and "/name=value" each set a string value,
        /// and any other argument is appended to the list under optionalArgsName. The loop steps by
        /// two to take a name with its value, and branches that use one argument step back by one.
        /// Example: ["-name","Bob","/x=1","extra"] gives name="Bob", x="1" and options=["extra"]. A
        /// name given twice makes Add throw.
        /// </summary>
        internal static Dictionary<object, object> CommandLineToDictionary(string[] args, string optionalArgsName)
        {
            var result = new Dictionary<object, object>();

            for (var i = 0; i < args.Length; i += 2)
            {
                // The args.Length check is always true here; a trailing "-name" with no value gets
                // an empty value.
                if (args[i].StartsWith("-") && args.Length > i)
                {
                    if (args[i].Contains('='))
                    {
                        // Everything after the first "=" is kept, so "-url=a=b" gives url="a=b".
                        var equalsSplit = args[i].Split('=');
                        var leftoverStrings = string.Empty;

                        for (int j = 1; j < equalsSplit.Length; j++)
                        {
                            leftoverStrings += "=" + equalsSplit[j];
                        }

                        result.Add(equalsSplit[0].TrimStart('-'), leftoverStrings.TrimStart('='));
                        i -= 1;
                    }
                    else
                    {
                        // The next argument is taken as the value even when it starts with a dash,
                        // so "-a -b" sets a to "-b". A leading "=" on the value is trimmed.
                        result.Add(args[i].TrimStart('-'), args.Length > i + 1 ? args[i + 1].TrimStart('=') : string.Empty);
                    }
                }
                // A "/name" needs a following value that is not empty; the last argument is a
                // switch only in its "/name=value" form.
                else if (args[i].StartsWith("/") && (args.Length > i + 1 ? !string.IsNullOrEmpty(args[i + 1]) : args[i].Contains('=')))
                {
                    if (args[i].Contains('='))
                    {
                        var equalsSplit = args[i].Split('=');
                        var leftoverStrings = string.Empty;

                        for (int j = 1; j < equalsSplit.Length; j++)
                        {
                            leftoverStrings += "=" + equalsSplit[j];
                        }

                        result.Add(equalsSplit[0].TrimStart('/'), leftoverStrings.TrimStart('='));
                        i -= 1;
                    }
                    else
                    {
                        // The condition above guarantees that args[i + 1] exists and is not empty
                        // here.
                        result.Add(args[i].TrimStart('/'), args[i + 1].TrimStart('='));
                    }
                }
                else
                {
                    List<object> optionalArgsList = null;

                    try
                    {
                        // The first positional argument finds no entry, so the lookup throws and
                        // the catch creates and stores the list; later arguments append to it. If
                        // a switch already stored a string under the same name, the cast gives
                        // null and the Add in the catch throws.
                        optionalArgsList = result[optionalArgsName] as List<object>;
                        optionalArgsList.Add(args[i]);
                    }
                    catch
                    {
                        optionalArgsList = new List<object>();
                        optionalArgsList.Add(args[i]);
                        result.Add(optionalArgsName, optionalArgsList);
                    }

                    // Steps back so that the loop's += 2 lands on the very next argument.
                    i -= 1;
                }
            }

            return result;
        }
    }
}
