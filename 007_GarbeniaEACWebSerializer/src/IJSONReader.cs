/*
 * Reader contract exposing the current token's value, type, depth and quote character, plus
 * reading and skipping.
 */
using System;
using System.Web;

namespace Garbenia.EAC.WebSerializer
{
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
}
