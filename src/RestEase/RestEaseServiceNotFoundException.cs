/*
 * Exception that carries the name of a service that was not found; the one-argument constructor
 * gives it an empty message and keeps only the name.
 */
namespace EvreTix.Core.Common.RestEase
{
    public class RestEaseServiceNotFoundException : Exception
    {
        public string ServiceName { get; set; }

        public RestEaseServiceNotFoundException(string serviceName)
            : this(string.Empty, serviceName)
        { }

        public RestEaseServiceNotFoundException(string message, string serviceName) : base(message)
        {
            this.ServiceName = serviceName;
        }
    }
}
