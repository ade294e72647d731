/*
 * MySQL retry settings, nullable, defaulting to 10 retries and 5 delay.
 */
namespace EvreTix.Core.Common.Options
{
    public class MySqlRetryOptions
    {
        public int? MaxRetryCount { get; set; } = 10;
        public int? MaxDelayCount { get; set; } = 5;
    }
}
