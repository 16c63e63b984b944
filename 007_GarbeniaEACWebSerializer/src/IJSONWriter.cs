/*
 * Writer contract for emitting JSON step by step: start and end markers for objects and arrays,
 * property names, raw text, null and undefined, and typed value overloads with an object fallback.
 * IJSONConverter.Write receives it.
 */
using System;

namespace Garbenia.EAC.WebSerializer
{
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
}
