/*
 * Declares the IStorageService operations with a leading StorageType argument, letting a single
 * caller target a backend by kind; LoadOption returns the strategy for chaining.
 */
using EvreTix.Core.Common.Entities;
using EvreTix.Core.Common.Enums;
using EvreTix.Core.Common.Options;

namespace EvreTix.Core.Common.Storage
{
    public interface IStorageStrategy
    {
        /// <summary>
        /// Unlike IStorageService.LoadOption, the option has no default here, so it must always be
        /// supplied.
        /// </summary>
        IStorageStrategy LoadOption(StorageType type, AWSOptions option);
        IStorageStrategy LoadOption(StorageType type, AzureStorageOptions option);
        IStorageStrategy LoadOption(StorageType type, OSSOptions option);
        Task<StorageResponse> UploadAsync(StorageType type, UploadStorageEntity item);
        Task<StorageResponse> DeleteAsync(StorageType type, StorageEntity item);
        Task<StorageResponse> ListAsync(StorageType type, StorageEntity item);
        Task<StorageResponse> GetAsync(StorageType type, StorageEntity item);
        Task<StorageResponse> GetStreamAsync(StorageType type, StorageEntity item);
    }
}
