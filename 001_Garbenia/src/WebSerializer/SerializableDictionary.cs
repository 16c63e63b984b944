using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Schema;

namespace WebSerializer
{
    /// <summary>
    /// Root element name used when this dictionary is itself serialized by an XmlSerializer; the
    /// entries themselves sit under an inner "Items" element.
    /// </summary>
    [XmlRoot("Dictionary")]
    public class SerializableDictionary<TKey, TValue>
    : Dictionary<TKey, TValue>, IXmlSerializable, IDisposable
    {
        private string _file = string.Empty;
        /// <summary>
        /// Constructor for an 'auto-save' serializable dictionary.
        /// When the dictionary is disposed, the file will be saved,
        /// When the dictionary is constructed it will (if found) 
        /// be loaded from disk.
        /// </summary>
        /// <param name="xmlFile">The file to save the dictionary to.</param>
        public SerializableDictionary(string xmlFile)
        {
            // Both readers start null so the catch block can tell which of them were opened before
            // a failure.
            XmlReader reader = null;
            System.IO.StreamReader sreader = null;
            try {
                _file = xmlFile;
                sreader = new System.IO.StreamReader(_file);
                reader = XmlReader.Create(sreader);
                // Any failure here, including a missing file or malformed XML, falls into the
                // catch. A missing file is made from the current contents; a file that is there
                // but cannot be read is left as it is and the failure is thrown.
                ReadXml(reader);
                reader.Close();
                sreader.Close();
            } catch {
                if (reader != null)
                    reader.Close();

                if (sreader != null)
                    sreader.Close();

                //File isn't there?
                if (System.IO.File.Exists(_file))
                    throw;
                Save();
            }
            
        }                 

        /// <summary>
        /// Save the dictionary to file.
        /// </summary>
        public void Save()
        {            
            XmlWriter writer = null;
            System.IO.StreamWriter swriter = null;
            try
            {
                // StreamWriter truncates an existing file, so an exception part way through
                // WriteXml can leave the file partly written.
                swriter = new System.IO.StreamWriter(_file);
                writer = XmlWriter.Create(swriter);
                WriteXml(writer);
                writer.Close();
                // Nulling each writer after closing it keeps the catch block from closing it a
                // second time.
                writer = null;
                swriter.Close();
                swriter = null;
            }
            catch
            {
                try
                {
                    if (swriter != null)
                    {
                        swriter.Close();
                    }

                    // The inner try stops a failure while closing from hiding the first failure,
                    // which Save() then throws again.
                    if(writer != null)
                    {
                        writer.Close();                        
                    }
                }               
                catch {}
                throw;
            }
        }

        /// <summary>
        /// Explicitly close the serializable dictionary causing it to serialize
        /// itself to the xml file specified in its constructor
        /// </summary>
        public void Close() {
            //Serialize the data
            Save();
        }

        /// <summary>
        /// IXmlSerializable method:
        /// Defauts to null.
        /// </summary>
        /// <returns></returns>
        public XmlSchema GetSchema()
        {
            return null; //This method is reserved and should not be used!
        }

        /// <summary>
        /// IXmlSerializable method:
        /// Creates a dictionary from it's serialized form.
        /// </summary>
        /// <param name="reader"></param>
        public void ReadXml(XmlReader reader)
        {
            XmlSerializer keySerializer = new XmlSerializer(typeof(TKey));
            XmlSerializer valueSerializer = new XmlSerializer(typeof(TValue));

            // The wrapper element is read first; an empty wrapper element means there are no
            // entries and nothing more follows.
            bool wasEmpty = reader.IsEmptyElement;
            reader.Read();

            if (wasEmpty)
                return;

            reader.ReadStartElement("Items");
            // The loop stops at the closing "Items" tag or at end of file. Each entry must be
            // item, key, value in that order.
            while (reader.Name != "Items" && reader.ReadState != ReadState.EndOfFile)
            {
                reader.ReadStartElement("item");
                reader.ReadStartElement("key");
                TKey key = (TKey)keySerializer.Deserialize(reader);
                reader.ReadEndElement();

                reader.ReadStartElement("value");
                TValue value = (TValue)valueSerializer.Deserialize(reader);
                reader.ReadEndElement();

                // Add throws on a duplicate key, so a file that repeats a key ends the read at
                // that entry.
                this.Add(key, value);
                reader.ReadEndElement();
                reader.MoveToContent();
            }
        }

        /// <summary>
        /// IXmlSerializable method:
        /// Serializes this Dictionary into XML.
        /// </summary>
        /// <param name="writer"></param>
        public void WriteXml(XmlWriter writer)
        {
            XmlSerializer keySerializer = new XmlSerializer(typeof(TKey));
            XmlSerializer valueSerializer = new XmlSerializer(typeof(TValue));
            try
            {
                writer.WriteStartElement("Items");
                // Output per entry is item > key > (serialized TKey) then value > (serialized
                // TValue), matching what ReadXml expects.
                foreach (TKey key in this.Keys)
                {
                    writer.WriteStartElement("item");

                    writer.WriteStartElement("key");
                    keySerializer.Serialize(writer, key);
                    writer.WriteEndElement();

                    writer.WriteStartElement("value");
                    valueSerializer.Serialize(writer, this[key]);
                    writer.WriteEndElement();

                    writer.WriteEndElement();
                    // Flushing after each entry pushes completed items out before a later failure.
                    writer.Flush();
                }
                writer.WriteEndElement();
            }
            catch (Exception ex)
            {
                // Write errors are printed and thrown again, so the caller learns that the output
                // was cut short.
                Console.WriteLine(ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Dispose of the dictionary by clearing it's memory and saving it to the
        /// specified file stream.
        /// </summary>
        public void Dispose()
        {            
            // Save runs before Clear, so the contents are written before the memory is released.
            Save();
            Clear();
        }
    }
}
