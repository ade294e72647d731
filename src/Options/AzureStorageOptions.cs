/*
 * Configuration for Azure storage: connection string plus container name.
 */
namespace EvreTix.Core.Common.Options
{
    public class AzureStorageOptions
    {
        public string ConnectionString { get; set; }
        public string Container { get; set; }
    }
}
