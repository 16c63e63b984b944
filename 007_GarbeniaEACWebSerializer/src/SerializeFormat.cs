/*
 * Names the three formats WebSerializer reads and writes, and declares the converter contract that
 * IJSONSerializer accepts.
 */
using System;
using System.Xml;

namespace Garbenia.EAC.WebSerializer
{
    public enum SerializeFormat
    {
        Xml = 1,
        Json = 2,
        RequestQuery = 3,
    }

    public interface IJSONConverter
    {
        bool CanHandle(Type type);

        object ReadJson(IJSONReader reader, Type objectType);

        void Write(IJSONWriter writer, object value);
    }
}
