namespace Garbenia.EAC.AspNetJson
{
    /// <summary>
    /// Xml is 1, so default(SerializeFormat), 0, names no member.
    /// </summary>
    public enum SerializeFormat
    {
        Xml = 1,
        Json,
        RequestQuery,
        CamelCase,
        SnakeCase
    }
}
