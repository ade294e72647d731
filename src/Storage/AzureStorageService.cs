/*
 * Stores, reads, lists and deletes blobs in one Azure Blob Storage container, serving as the
 * IStorageService for StorageType.Azure. The connection string and container name are read from
 * the injected options at construction and kept in two fields. Every operation builds a fresh
 * BlobContainerClient from those fields, and LoadOption can replace them, so any call made
 * afterwards targets the new container. Each operation turns an exception into a logged error and
 * a StorageResponse with Status false and the exception message, so callers check Status rather
 * than catching.
 */
using EvreTix.Core.Common.Entities;
using EvreTix.Core.Common.Enums;
using EvreTix.Core.Common.Options;

using Azure.Storage.Blobs;

using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

using System.IO;

namespace EvreTix.Core.Common.Storage
{
    public class AzureStorageService : IStorageService
    {
        private readonly ILogger<AzureStorageService> _logger;
        private readonly IOptions<AzureStorageOptions> _option;

        public StorageType Type => StorageType.Azure;
        /// <summary>
        /// These two fields are the current target; LoadOption changes them, and the change applies
        /// to every later call on this instance.
        /// </summary>
        private string _connectionString { get; set; }
        private string _containerName { get; set; }
        public AzureStorageService(ILogger<AzureStorageService> logger, IOptions<AzureStorageOptions> option)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _option = option ?? throw new ArgumentNullException(nameof(option));

            _connectionString = option.Value.ConnectionString;
            _containerName = option.Value.Container;

        }
        /// <summary>
        /// A missing blob makes the SDK delete throw, so it comes back as Status false with the
        /// error message rather than as success.
        /// </summary>
        public async Task<StorageResponse> DeleteAsync(StorageEntity item)
        {
            var response = new StorageResponse();
            try
            {
                BlobContainerClient containerClient = new BlobContainerClient(_connectionString, _containerName);
                BlobClient blobClient = containerClient.GetBlobClient(item.KeyValue);
                await blobClient.DeleteAsync();
                response.Status = true;

            }
            catch (Exception ex)
            {
                _logger.LogError("{Component}: {Method} - {Exception}", nameof(AzureStorageService), nameof(DeleteAsync), ex);
                response.Status = false;
                response.Message = ex.Message;
            }
            return response;
        }

        /// <summary>
        /// Returns the whole blob as a byte array in one StorageItem. When the blob does not exist
        /// nothing is set, so Status keeps its default, Items stays unset and there is no message.
        /// </summary>
        public async Task<StorageResponse> GetAsync(StorageEntity item)
        {
            var response = new StorageResponse();
            try
            {
                BlobContainerClient containerClient = new BlobContainerClient(_connectionString, _containerName);
                BlobClient blobClient = containerClient.GetBlobClient(item.KeyValue);
                if (await blobClient.ExistsAsync())
                {
                    using (var stream = await blobClient.OpenReadAsync())
                    {
                        // The content type is taken from this second download's details, while the
                        // bytes themselves come from the read stream opened above.
                        var download = await blobClient.DownloadContentAsync();
                        var contentType = download.Value.Details.ContentType;
                        response.Status = true;
                        using (var memoryStream = new MemoryStream())
                        {
                            stream.CopyTo(memoryStream);
                            response.Items = new List<StorageItem>() { new StorageItem() { Url = blobClient.Uri.AbsoluteUri, Content = memoryStream.ToArray(), Name = item.KeyValue, ContentType = contentType } };
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("{Component}: {Method} - {Exception}", nameof(AzureStorageService), nameof(GetAsync), ex);
                response.Status = false;
                response.Message = ex.Message;
            }
            return response;
        }
        /// <summary>
        /// Like GetAsync, but hands back the content as a stream instead of a byte array.
        /// </summary>
        public async Task<StorageResponse> GetStreamAsync(StorageEntity item)
        {

            var response = new StorageResponse();
            try
            {
                BlobContainerClient containerClient = new BlobContainerClient(_connectionString, _containerName);
                BlobClient blobClient = containerClient.GetBlobClient(item.KeyValue);

                if (await blobClient.ExistsAsync())
                {
                    var download = await blobClient.DownloadStreamingAsync();
                    using (var stream = download.Value)
                    {
                        var contentType = download.Value.Details.ContentType;
                        response.Status = true;

                        // The download stream is disposed when the using block ends, so its
                        // content is copied into a MemoryStream that outlives it. This stream is
                        // not disposed here and is left to whoever reads the response.
                        MemoryStream memoryStream = new MemoryStream();
                        // Copy the stream to the stream that we'll return to the client
                        stream.Content.CopyTo(memoryStream);
                        // Rewind so the reader starts at the first byte instead of at the end
                        // position left by the copy.
                        memoryStream.Position = 0;
                        response.Items = new List<StorageItem>()
                        {
                            new StorageItem() { Url = blobClient.Uri.AbsoluteUri, ContentStream = memoryStream, Name = item.KeyValue, ContentType = contentType }
                        };
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("{Component}: {Method} - {Exception}", nameof(AzureStorageService), nameof(GetStreamAsync), ex);
                response.Status = false;
                response.Message = ex.Message;
            }
            return response;
        }

        public async Task<StorageResponse> ListAsync(StorageEntity item)
        {
            var response = new StorageResponse();
            try
            {
                BlobContainerClient containerClient = new BlobContainerClient(_connectionString, _containerName);
                List<StorageItem> files = new List<StorageItem>();

                // With "/" as the delimiter, only the level directly under the prefix is listed.
                // An empty prefix lists the container root. A sub-folder comes as a prefix entry with
                // no blob, listed under its prefix.
                var blobs = containerClient.GetBlobsByHierarchyAsync(prefix: item.KeyValue, delimiter: "/");
                await foreach (var blob in blobs)
                {
                    string containerUri = containerClient.Uri.ToString();
                    // A prefix entry has no Blob, so its name is the prefix itself, ending in the
                    // delimiter, and its content type comes out null through the ?. below.
                    string fileName = blob.IsPrefix ? blob.Prefix : blob.Blob.Name;
                    // The URL joins the container URI and the name as plain text with no escaping;
                    // for a container URI ending in /docs and the name a/b.pdf it ends in
                    // /docs/a/b.pdf.
                    string fileUrl = containerUri + "/" + fileName;
                    files.Add(new StorageItem() { Url = fileUrl, Name = fileName, ContentType = blob.Blob?.Properties.ContentType });
                }
                // Status is true even when nothing matched, in which case the list is empty.
                response.Status = true;
                response.Items = files;
            }
            catch (Exception ex)
            {
                _logger.LogError("{Component}: {Method} - {Exception}", nameof(AzureStorageService), nameof(ListAsync), ex);
                response.Status = false;
                response.Message = ex.Message;
            }
            return response;
        }

        /// <summary>
        /// A non-null option switches the target for all later calls on this instance; null
        /// restores the values from the injected options.
        /// </summary>
        public IStorageService LoadOption(AzureStorageOptions option = null)
        {
            if (option != null)
            {
                _connectionString = option.ConnectionString;
                _containerName = option.Container;
            }
            else
            {
                _connectionString = _option.Value.ConnectionString;
                _containerName = _option.Value.Container;
            }
            return this;
        }
        /// <summary>
        /// Only Azure options are accepted; the AWS and OSS overloads always throw
        /// NotSupportedException.
        /// </summary>
        public IStorageService LoadOption(AWSOptions option = null)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Uploads BytesData under KeyValue. This SDK overload does not overwrite, so uploading to
        /// a name that already exists throws and returns Status false. A null BytesData fails the
        /// same way in the MemoryStream constructor.
        /// </summary>
        public async Task<StorageResponse> UploadAsync(UploadStorageEntity item)
        {
            var response = new StorageResponse();
            try
            {
                BlobContainerClient containerClient = new BlobContainerClient(_connectionString, _containerName);
                BlobClient blobClient = containerClient.GetBlobClient(item.KeyValue);
                {
                    using (var ms = new MemoryStream(item.BytesData))
                        await blobClient.UploadAsync(ms);
                }

                response.Status = true;
                // ContentType is only echoed from the request here; it is not passed to the upload
                // call.
                response.Items = new List<StorageItem>() { new StorageItem() { Url = blobClient.Uri.AbsoluteUri, Name = item.KeyValue, ContentType = item.ContentType } };

            }
            catch (Exception ex)
            {
                _logger.LogError("{Component}: {Method} - {Exception}", nameof(AzureStorageService), nameof(UploadAsync), ex);
                response.Status = false;
                response.Message = ex.Message;
            }
            return response;
        }
        public IStorageService LoadOption(OSSOptions option = null)
        {
            throw new NotSupportedException();
        }
    }
}
