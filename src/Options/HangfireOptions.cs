/*
 * Hangfire settings with defaults: empty connection string, one worker, disabled unless Enable is
 * set.
 */
namespace EvreTix.Core.Common.Options
{
    public class HangfireOptions
    {
        /// <summary>
        /// A constant whose value equals the class name.
        /// </summary>
        public const string Hangfire = "HangfireOptions";
        public string ConnectionStrings { get; set; } = string.Empty;
        public bool Enable { get; set; }
        public string Username { get; set; } = default!;
        public string Password { get; set; } = default!;
        public int WorkerCount { get; set; } = 1;
    }
}
