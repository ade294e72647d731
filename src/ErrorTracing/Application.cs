/*
 * Holds one registered application's code, display name and status as plain settable properties.
 */
namespace EvreTix.Core.Common.ErrorTracing
{
    public class Application
    {
        public int Id { get; set; }

        public string AppCode { get; set; } = null!;

        public string AppName { get; set; } = null!;

        public string Status { get; set; } = null!;
    }
}
