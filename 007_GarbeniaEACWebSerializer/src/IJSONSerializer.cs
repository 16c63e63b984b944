/*
 * Serializer contract: typed, type-driven and array deserialization from JSON text, and
 * serialization to a string or a TextWriter, optionally with IJSONConverter instances.
 */
using System;

namespace Garbenia.EAC.WebSerializer
{
    public interface IJSONSerializer
    {
        T Deserialize<T>(string jsonString);
        object Deserialize(string jsonString, Type expectedType);
        T[] DeserializeArray<T>(string jsonString);
        string Serialize(object target);
        string Serialize(object target, params IJSONConverter[] converters);
        void Serialize(object target, System.IO.TextWriter writer, params IJSONConverter[] converters);
    }
}
