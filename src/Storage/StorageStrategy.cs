/*
 * Routes each storage call to the first registered IStorageService whose Type equals the requested
 * StorageType. If no service has that type, FirstOrDefault returns null and the call throws a
 * NullReferenceException.
 */
using EvreTix.Core.Common.Entities;
using EvreTix.Core.Common.Enums;
using EvreTix.Core.Common.Options;

namespace EvreTix.Core.Common.Storage;

public class StorageStrategy : IStorageStrategy
{
    private readonly IEnumerable<IStorageService> _services;

    public StorageStrategy(IEnumerable<IStorageService> services)
    {
        _services = services ?? throw new ArgumentNullException(nameof(services));
    }

    public async Task<StorageResponse> DeleteAsync(StorageType type, StorageEntity item)
    => await _services.FirstOrDefault(x => x.Type == type).DeleteAsync(item);
    public async Task<StorageResponse> GetAsync(StorageType type, StorageEntity item)
    => await _services.FirstOrDefault(x => x.Type == type).GetAsync(item);
    public async Task<StorageResponse> GetStreamAsync(StorageType type, StorageEntity item)
    => await _services.FirstOrDefault(x => x.Type == type).GetStreamAsync(item);
    public async Task<StorageResponse> ListAsync(StorageType type, StorageEntity item)
    => await _services.FirstOrDefault(x => x.Type == type).ListAsync(item);
    /// <summary>
    /// The option's type picks which LoadOption overload runs on the service, so passing AWS
    /// options to the Azure service throws NotSupportedException. The change stays on that service
    /// instance, and returning this lets a call such as UploadAsync follow in a chain.
    /// </summary>
    public IStorageStrategy LoadOption(StorageType type, AWSOptions option)
    {
        _services.FirstOrDefault(x => x.Type == type).LoadOption(option);
        return this;
    }
    public IStorageStrategy LoadOption(StorageType type, AzureStorageOptions option)
    {
        _services.FirstOrDefault(x => x.Type == type).LoadOption(option);
        return this;
    }
    public IStorageStrategy LoadOption(StorageType type, OSSOptions option)
    {
        _services.FirstOrDefault(x => x.Type == type).LoadOption(option);
        return this;
    }
    public async Task<StorageResponse> UploadAsync(StorageType type, UploadStorageEntity item)
    => await _services.FirstOrDefault(x => x.Type == type).UploadAsync(item);

}
