/*
 * Declares a storage backend identified by StorageType, with LoadOption overloads for AWS, Azure
 * and OSS settings that return an IStorageService for chaining, then upload, delete, list, get and
 * stream operations.
 */
using EvreTix.Core.Common.Entities;
using EvreTix.Core.Common.Enums;
using EvreTix.Core.Common.Options;

namespace EvreTix.Core.Common.Storage
{
    public interface IStorageService
    {
        StorageType Type { get; }
        /// <summary>
        /// All three overloads default their option to null, so callers pass a typed options value,
        /// or a typed null, to choose one.
        /// </summary>
        IStorageService LoadOption(AWSOptions option = null);
        IStorageService LoadOption(AzureStorageOptions option = null);
        IStorageService LoadOption(OSSOptions option = null);
        Task<StorageResponse> UploadAsync(UploadStorageEntity item);
        Task<StorageResponse> DeleteAsync(StorageEntity item);
        Task<StorageResponse> ListAsync(StorageEntity item);
        Task<StorageResponse> GetAsync(StorageEntity item);
        Task<StorageResponse> GetStreamAsync(StorageEntity item);
    }
}
