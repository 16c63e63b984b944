namespace IntellimAccess.Api.Contracts
{
    /// <summary>
    /// API response envelope for consumption by clients
    /// </summary>
    /// <typeparam name="T">Expected contract for the Api response</typeparam>
    public class ApiResponse<T>
    {
        /// <summary>
        /// The parameterless constructor lets deserializers build the envelope.
        /// </summary>
        public ApiResponse()
        {
        }

        /// <summary>
        /// Successful response
        /// </summary>
        /// <param name="obj"></param>
        public ApiResponse(T obj)
        {
            // errorCode stays 0 and errorMsg stays null on success.
            success = true;
            data = obj;
        }

        /// <summary>
        /// Failed response
        /// </summary>
        /// <param name="error"></param>
        /// <param name="errorMessage"></param>
        public ApiResponse(int error, string errorMessage)
        {
            // data keeps default(T), which is null for reference types.
            success = false;
            errorCode = error;
            errorMsg = errorMessage;
        }

        /// <summary>
        /// Sets every field directly. Nothing checks that success agrees with errorCode.
        /// </summary>
        public ApiResponse(bool _success, int error, string errorMessage, T obj)
        {
            success = _success;
            errorCode = error;
            errorMsg = errorMessage;
            data = obj;
        }

        /// <summary>
        /// Success flag
        /// </summary>
        public bool success { get; set; }
        /// <summary>
        /// Returned contract
        /// </summary>
        public T data { get; set; }
        /// <summary>
        /// Unique error code
        /// </summary>
        public int errorCode { get; set; }
        /// <summary>
        /// Error message or fault string
        /// </summary>
        public string errorMsg { get; set; }
    }
}
