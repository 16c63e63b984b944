namespace IntellimAccess.Api.Contracts
{
    /// <summary>
    /// Level is free text, not an enum.
    /// </summary>
    public class LoggingContract
    {
        public string Name { get; set; }
        public string Level { get; set; }
        public string Message { get; set; }
    }
}
