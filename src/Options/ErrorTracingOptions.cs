namespace EvreTix.Core.Common.Options
{
    /// <summary>
    /// Error-tracing settings: app code, base URL and an enabled switch.
    /// </summary>
    public class ErrorTracingOptions
    {
        public string AppCode { get; set; }
        public string BaseUrl { get; set; }
        public bool Enabled { get; set; }
    }
}
