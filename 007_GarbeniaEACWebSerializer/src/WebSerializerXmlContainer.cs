/*
 * Wrapper whose Xml property holds the object read from an XML document.
 */
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Garbenia.EAC.WebSerializer
{
    public class WebSerializerXmlContainer<T>
    {
        public T Xml { get; set; }
    }
}
