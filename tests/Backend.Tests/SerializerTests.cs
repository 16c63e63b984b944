/*
 * Pins down the behaviour of two WebSerializer classes, one in an AspNetJson namespace and one in
 * a WebSerializer namespace. The tests serialize small test types to JSON, XML, request-query
 * strings and command-line arguments, then read them back. xUnit builds a new instance of a test
 * class for each test method, so each test gets its own serializer field and its own Item graph.
 * The expected strings fix the property order, the naming for each format, how nested objects and
 * lists are flattened, the plural-name and comma rules for arrays, and the exact exception
 * messages. A SerializableDictionary test also saves an XML file and loads it back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Garbenia.EAC.AspNetJson;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// Self-referencing test type: Child lets a test reach a second and third level of nesting, and
    /// Tags is the list property that the readers fill from one or more values.
    /// </summary>
    public class Item
    {
        public string Name { get; set; }
        public int Count { get; set; }
        public List<string> Tags { get; set; }
        public Item Child { get; set; }
    }

    /// <summary>
    /// Options2 receives the command-line values that follow no switch. Status is a list property,
    /// but the request-query reader refuses a Status value, as
    /// RequestQueryErrorsExplainTheArrayRule shows.
    /// </summary>
    public class Options
    {
        public string Mode { get; set; }
        public List<string> Ids { get; set; }
        public List<string> Options2 { get; set; }
        public List<string> Status { get; set; }
    }

    /// <summary>
    /// Flat type for the snake-case check. Both names are single words, so snake case only lowers
    /// their first letter.
    /// </summary>
    public class StatusQuery
    {
        public string Status { get; set; }
        public int Count { get; set; }
    }

    public class AspNetJsonSerializerTests
    {
        private readonly Garbenia.EAC.AspNetJson.WebSerializer _serializer = new Garbenia.EAC.AspNetJson.WebSerializer();
        /// <summary>
        /// Rebuilt for every test, because xUnit creates a new class instance per test method. The
        /// Child.Child assignment in RequestQueryRoundTripsAndBinds therefore cannot reach other
        /// tests.
        /// </summary>
        private readonly Item _item = new Item { Name = "door", Count = 2, Tags = new List<string> { "east" }, Child = new Item { Name = "reader" } };

        [Fact]
        public void JsonRoundTripsInEachNaming()
        {
            Assert.Equal("door", _serializer.Deserialize<Item>(_serializer.Serialize(_item, SerializeFormat.Json), SerializeFormat.Json).Name);

            var camel = _serializer.Serialize(_item, SerializeFormat.CamelCase);
            // StartsWith fixes only the first three members and leaves the shape of the nested
            // Child open. It shows camel case lowering the first letter while keeping declaration
            // order.
            Assert.StartsWith("{\"name\":\"door\",\"count\":2,\"tags\":[\"east\"]", camel);
            Assert.Equal("reader", _serializer.Deserialize<Item>(camel, SerializeFormat.CamelCase).Child.Name);

            // With single-word names, snake case looks like lower case: Status becomes status and
            // Count becomes count.
            var snake = _serializer.Serialize(new StatusQuery { Status = "open", Count = 1 }, SerializeFormat.SnakeCase);
            Assert.Equal("{\"status\":\"open\",\"count\":1}", snake);
            // Reading snake case into a dictionary keeps the underscored keys unchanged, so the
            // lookup uses device_id rather than DeviceId.
            var fromSnake = _serializer.Deserialize<Dictionary<string, string>>("{\"device_id\":\"d1\"}", SerializeFormat.SnakeCase);
            Assert.Equal("d1", fromSnake["device_id"]);
        }

        [Fact]
        public void XmlRoundTripsUnderTheXmlElementAndReadsFromANode()
        {
            // A list serialized as Xml is wrapped so that the root has a child element named Xml.
            // LoadXml would throw if the text were not well-formed.
            var xml = _serializer.Serialize(new List<Item> { _item }, SerializeFormat.Xml);
            var document = new XmlDocument();
            document.LoadXml(xml);
            Assert.NotNull(document.DocumentElement["Xml"]);

            // The reader undoes the same wrapper. The list Tags and the int Count survive, and an
            // empty list comes back as an empty list: Assert.Empty would fail on null.
            var list = _serializer.Deserialize<List<Item>>(xml, SerializeFormat.Xml);
            Assert.Single(list);
            Assert.Equal(new List<string> { "east" }, list[0].Tags);
            Assert.Equal(2, list[0].Count);
            Assert.Empty(_serializer.Deserialize<List<Item>>(_serializer.Serialize(new List<Item>(), SerializeFormat.Xml), SerializeFormat.Xml));

            // The XmlNode overload reads a bare element, filling the properties whose names match
            // its child elements.
            document.LoadXml("<Item><Name>gate</Name><Count>5</Count></Item>");
            var fromNode = _serializer.Deserialize<Item>(document);
            Assert.Equal("gate", fromNode.Name);
            Assert.Equal(5, fromNode.Count);
            // Here the Xml child is passed instead of the root, so the node overload reads
            // whichever element it is handed. An empty Tags list comes back empty rather than
            // null.
            document.LoadXml(_serializer.Serialize(new Item { Name = "gate", Tags = new List<string>() }, SerializeFormat.Xml));
            Assert.Empty(_serializer.Deserialize<Item>(document.DocumentElement["Xml"]).Tags);
        }

        [Fact]
        public void RequestQueryRoundTripsAndBinds()
        {
            // Query form flattens nested objects into dotted paths such as Child.Name. It writes
            // every property, so unset references become empty values (Child.Tags=, Child.Child=)
            // and the unset int becomes 0. A one-item list is written as a plain value.
            var query = _serializer.Serialize(_item, SerializeFormat.RequestQuery);
            Assert.Equal("Name=door&Count=2&Tags=east&Child.Name=reader&Child.Count=0&Child.Tags=&Child.Child=", query);

            // Keys may be missing when reading. Child is built from the single Child.Name pair,
            // and the lone Tags value becomes a one-item list.
            var back = _serializer.Deserialize<Item>("Name=door&Count=2&Tags=east&Child.Name=reader", SerializeFormat.RequestQuery);
            Assert.Equal(new List<string> { "east" }, back.Tags);
            Assert.Equal("reader", back.Child.Name);
            // Adds a third level, so the dotted path Child.Child.Name must round trip.
            _item.Child.Child = new Item { Name = "sensor" };
            Assert.Equal("sensor", _serializer.Deserialize<Item>(_serializer.Serialize(_item, SerializeFormat.RequestQuery), SerializeFormat.RequestQuery).Child.Child.Name);
            // Values holding &, = and % must be escaped on write and unescaped on read. Otherwise
            // the & would split the pair and the = would end the key early.
            var text = new Item { Name = "R&D = 100%", Tags = new List<string> { "a&b" } };
            var textBack = _serializer.Deserialize<Item>(_serializer.Serialize(text, SerializeFormat.RequestQuery), SerializeFormat.RequestQuery);
            Assert.Equal("R&D = 100%", textBack.Name);
            Assert.Equal(new List<string> { "a&b" }, textBack.Tags);
            // A bare key with no = is skipped instead of failing the whole parse, and Name still
            // comes back.
            Assert.Equal("door", _serializer.Deserialize<Item>("Name=door&flag", SerializeFormat.RequestQuery).Name);

            // BindRequestQuery prefixes every key with the given name and a dot: a=1&b=2 with x
            // gives x.a=1&x.b=2.
            Assert.Equal("x.a=1&x.b=2", _serializer.BindRequestQuery("a=1&b=2", "x"));
        }

        [Fact]
        public void CommandLineFillsAnOptionsObject()
        {
            // A switch starts with - or /. Its value either follows as the next argument (-Mode
            // fast) or is joined with = (/Ids=4). The argument loose follows no switch, so it goes
            // to the property named by the second argument, Options2. A single value for a list
            // property becomes a one-item list.
            var options = _serializer.DeserializeCommandLine<Options>(new[] { "-Mode", "fast", "/Ids=4", "loose" }, "Options2");
            Assert.Equal("fast", options.Mode);
            Assert.Equal(new List<string> { "4" }, options.Ids);
            Assert.Equal(new List<string> { "loose" }, options.Options2);
            // Naming a property for loose values does not require any loose value to be present.
            Assert.Equal(new List<string> { "4" }, _serializer.DeserializeCommandLine<Options>(new[] { "-Mode", "fast", "/Ids=4" }, "Options2").Ids);
            // A switch with no value at the end of the arguments sets its property to the empty
            // string, not null.
            Assert.Equal("", _serializer.DeserializeCommandLine<Options>(new[] { "/Ids=4", "loose", "-Mode" }, "Options2").Mode);
        }

        [Fact]
        public void DictionaryBecomesJson()
        {
            // A nested dictionary becomes a nested JSON object, and the comma-separated value
            // under the plural key Zones becomes an array of strings. Spaces and line breaks are
            // stripped before comparing because the output may be indented.
            var nested = new Dictionary<object, object> { { "Name", "a" } };
            var json = _serializer.SerializeDictionary(new Dictionary<object, object> { { "Door", nested }, { "Zones", "1,2" } }, SerializeFormat.Json);
            Assert.Equal("{\"Door\":{\"Name\":\"a\"},\"Zones\":[\"1\",\"2\"]}", json.Replace(" ", "").Replace("\r", "").Replace("\n", ""));
            // SerializeDictionary handles Json only here. For Xml it returns the text Unsupported
            // format instead of throwing.
            Assert.Equal("Unsupported format", _serializer.SerializeDictionary(nested, SerializeFormat.Xml));
        }

        [Fact]
        public void PluralNamesAndCommasMakeArrays()
        {
            // DictionaryToJson makes an array when the key looks plural (Doors, even with one
            // value) or when the value holds a comma (Name with a,b). Status ends in s but stays a
            // string.
            var json = _serializer.DictionaryToJson(new Dictionary<object, object> { { "Doors", "1" }, { "Status", "1" }, { "Name", "a,b" } });
            var parsed = Newtonsoft.Json.Linq.JObject.Parse(json);
            Assert.Equal(Newtonsoft.Json.Linq.JTokenType.Array, parsed["Doors"].Type);
            Assert.Equal(Newtonsoft.Json.Linq.JTokenType.String, parsed["Status"].Type);
            Assert.Equal(Newtonsoft.Json.Linq.JTokenType.Array, parsed["Name"].Type);
        }

        [Fact]
        public void RequestQueryErrorsExplainTheArrayRule()
        {
            // A comma in a value for a property that is not a list throws a plain Exception whose
            // message begins with the rule text.
            var scalar = Assert.Throws<Exception>(() => _serializer.Deserialize<Item>("Name=a,b", SerializeFormat.RequestQuery));
            Assert.StartsWith("Items intended to NOT be arrays cannot include a comma", scalar.Message);

            // Status is a list on Options, yet one value for it is refused with the message about
            // names ending in 's' or 'es'. This matches DictionaryToJson keeping Status a string.
            var list = Assert.Throws<Exception>(() => _serializer.Deserialize<Options>("Status=open", SerializeFormat.RequestQuery));
            Assert.StartsWith("Items intended to be arrays must have an 's' or 'es'", list.Message);
        }

        [Fact]
        public void AspNetJsonRendersObjectsJsonTextAndNull()
        {
            // Objects render as compact JSON with no spaces: an OKResponse gives Result true,
            // Response OK and an empty Errors array.
            Assert.Equal("{\"Result\":true,\"Response\":\"OK\",\"Errors\":[]}", new AspNetJson(new OKResponse()).ToString());
            // Text that is already JSON passes through, and the explicit string conversion returns
            // it unchanged.
            Assert.Equal("{\"a\":1}", (string)new AspNetJson("{\"a\":1}"));
            // A null value does not throw. It renders a small JSON object keyed by the
            // ArgumentException type name, holding the message.
            Assert.Equal("{ \"System.ArgumentException\":\"Data value cannot be null\" }", new AspNetJson(null).ToString());
            // Anonymous objects are serialized by their property names, just like named types.
            Assert.Equal("{\"Door\":1}", new AspNetJson(new { Door = 1 }).ToString());
        }

        [Fact]
        public void SerializableDictionarySavesAndLoadsAFile()
        {
            // GetTempFileName creates the file, so it is deleted at once. The constructor then
            // gets a path with no file behind it.
            var file = Path.GetTempFileName();
            File.Delete(file);
            // No Save call is made. Dispose writes the entry, and the second instance reads 3 back
            // from the file.
            using (var saved = new global::WebSerializer.SerializableDictionary<string, int>(file))
            {
                saved.Add("doors", 3);
            }
            using (var loaded = new global::WebSerializer.SerializableDictionary<string, int>(file))
            {
                Assert.Equal(3, loaded["doors"]);
            }

            // Two item elements carry the same key. Loading throws ArgumentException, and the next
            // assert shows the file text is left exactly as written.
            string repeated = "<?xml version=\"1.0\" encoding=\"utf-8\"?><Items><item><key><string>doors</string></key><value><int>3</int></value></item>"
                + "<item><key><string>doors</string></key><value><int>4</int></value></item></Items>";
            File.WriteAllText(file, repeated);
            Assert.Throws<ArgumentException>(() => new global::WebSerializer.SerializableDictionary<string, int>(file));
            Assert.Equal(repeated, File.ReadAllText(file));
            File.Delete(file);

            // With object values, an Item cannot be saved, and Save throws
            // InvalidOperationException. Removing the entry before Dispose keeps the save that
            // Dispose runs from hitting the same error.
            var objects = new global::WebSerializer.SerializableDictionary<string, object>(file);
            objects.Add("door", new Item());
            Assert.Throws<InvalidOperationException>(() => objects.Save());
            objects.Remove("door");
            objects.Dispose();
            File.Delete(file);

            // The deleted temp file's path is used as a folder that does not exist, so the
            // constructor throws DirectoryNotFoundException.
            Assert.Throws<DirectoryNotFoundException>(() => new global::WebSerializer.SerializableDictionary<string, int>(Path.Combine(file, "doors.xml")));
        }
    }
}

namespace Backend.Tests
{
    using Garbenia.EAC.WebSerializer;
    using IntellimAccess.Api.Contracts;

    /// <summary>
    /// Lock is an enum from the contracts library, so these tests show how enums are written in
    /// JSON and in query form.
    /// </summary>
    public class DoorQuery
    {
        public int Count { get; set; }
        public LockStatus Lock { get; set; }
        public List<string> Ids { get; set; }
        public string Name { get; set; }
    }

    public class WebSerializerTests
    {
        private readonly Garbenia.EAC.WebSerializer.WebSerializer _serializer = new Garbenia.EAC.WebSerializer.WebSerializer();

        [Fact]
        public void JsonAndXmlRoundTrip()
        {
            // Serialize with no format gives JSON in declaration order. The enum is written as its
            // number and the null Name as null.
            var query = new DoorQuery { Count = 1, Lock = LockStatus.Toggle, Ids = new List<string> { "7" } };
            var json = _serializer.Serialize(query);
            Assert.Equal("{\"Count\":1,\"Lock\":6,\"Ids\":[\"7\"],\"Name\":null}", json);
            Assert.Equal(LockStatus.Toggle, _serializer.Deserialize<DoorQuery>(json).Lock);

            // The Xml round trip keeps both the list and the enum value.
            var back = _serializer.Deserialize<DoorQuery>(_serializer.Serialize(query, SerializeFormat.Xml), SerializeFormat.Xml);
            Assert.Equal(new List<string> { "7" }, back.Ids);
            Assert.Equal(LockStatus.Toggle, back.Lock);
        }

        [Fact]
        public void RequestQuerySplitsCommasOnlyWhenAsked()
        {
            // This serializer writes a list as one comma-joined value (Ids=1,2), an enum as its
            // number and a null string as an empty value.
            Assert.Equal("Count=0&Lock=2&Ids=1,2&Name=", _serializer.Serialize(new DoorQuery { Lock = LockStatus.Locked, Ids = new List<string> { "1", "2" } }, SerializeFormat.RequestQuery));
            Assert.Equal(new List<string> { "1", "2" }, _serializer.Deserialize<DoorQuery>("Ids=1,2", SerializeFormat.RequestQuery).Ids);
            // The third argument, false, turns off comma splitting so a scalar string may hold a
            // comma. With the default, the same input throws, as RequestQueryErrorsNameTheProperty
            // shows.
            Assert.Equal("a,b", _serializer.Deserialize<DoorQuery>("Name=a,b", SerializeFormat.RequestQuery, false).Name);
            var door = new Item { Name = "door", Child = new Item { Name = "reader", Child = new Item { Name = "sensor" } } };
            Assert.Equal("sensor", _serializer.Deserialize<Item>(_serializer.Serialize(door, SerializeFormat.RequestQuery), SerializeFormat.RequestQuery).Child.Child.Name);
            // An Ids item holding & and = survives the round trip, so list values are escaped as
            // well.
            Assert.Equal(new List<string> { "a&b=c" }, _serializer.Deserialize<DoorQuery>(_serializer.Serialize(new DoorQuery { Ids = new List<string> { "a&b=c" } }, SerializeFormat.RequestQuery), SerializeFormat.RequestQuery).Ids);
            Assert.Equal("p.Count=1", _serializer.BindRequestQuery("Count=1", "p"));
        }

        [Fact]
        public void CommandLineAndDictionary()
        {
            // -Name=a=b splits only at the first =, so the value keeps its own =. /Count followed
            // by 3 takes the next argument and converts it to int. This overload is given no
            // property for loose values.
            var query = _serializer.DeserializeCommandLine<DoorQuery>(new[] { "-Name=a=b", "/Count", "3" });
            Assert.Equal("a=b", query.Name);
            Assert.Equal(3, query.Count);
            Assert.Equal(3, _serializer.DeserializeCommandLine<DoorQuery>(new[] { "-Name", "a", "/Count=3" }).Count);
            // A trailing switch with no value again gives the empty string.
            Assert.Equal("", _serializer.DeserializeCommandLine<DoorQuery>(new[] { "-Count", "3", "-Name" }).Name);
            // Unlike the AspNetJson class, this SerializeDictionary keeps 1,2 as a string under
            // Ids. It writes indented JSON with a space after the colon.
            Assert.Contains("\"Ids\": \"1,2\"", _serializer.SerializeDictionary(new Dictionary<object, object> { { "Ids", "1,2" } }, SerializeFormat.Json));
        }

        [Fact]
        public void RequestQueryErrorsNameTheProperty()
        {
            // Parse errors name the property and quote the raw value, so a non-number for Count
            // gives exactly this message.
            Assert.Equal("Unable to properly parse the value for the property 'Count': 'abc'",
                Assert.Throws<Exception>(() => _serializer.Deserialize<DoorQuery>("Count=abc", SerializeFormat.RequestQuery)).Message);
            // A name that the enum parse rejects fails with its own message prefix.
            Assert.StartsWith("Error parsing enumerated property. Requested value",
                Assert.Throws<Exception>(() => _serializer.Deserialize<DoorQuery>("Lock=Open", SerializeFormat.RequestQuery)).Message);
            Assert.StartsWith("Items intended to NOT be arrays",
                Assert.Throws<Exception>(() => _serializer.Deserialize<DoorQuery>("Name=a,b", SerializeFormat.RequestQuery)).Message);
        }
    }
}
