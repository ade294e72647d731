/*
 * Response envelope with a success flag, message, stack trace and trace id; the generic form adds
 * Result.
 */
namespace EvreTix.Core.Common
{
    public class StandardResponse
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public string StackTrace { get; set; }
        public string TraceId { get; set; }
    }

    public class StandardResponse<T> : StandardResponse
    {
        public T Result { get; set; }
    }
}
