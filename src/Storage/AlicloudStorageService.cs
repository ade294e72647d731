/*
 * Stores, reads, lists and deletes objects in one OSS bucket through a single shared OssClient.
 * The constructor, and later LoadOption, build that client from the options. If the options bucket
 * is not among those listed, they create it with public-read access and zone-redundant storage.
 * Each operation calls the client's blocking methods and turns any exception into a
 * StorageResponse with Status false and the exception message. An upload runs in order: initiate,
 * upload parts, complete, update metadata, and abort on failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Aliyun.OSS;
using EvreTix.Core.Common.Entities;
using EvreTix.Core.Common.Enums;
using EvreTix.Core.Common.Options;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MimeKit;

namespace EvreTix.Core.Common.Storage;

public class AlicloudStorageService : IStorageService
{
    /// <summary>
    /// Shared by every operation and replaced by LoadOption. It stays unset when the constructor's
    /// options lack an endpoint or either key, so operations depend on LoadOption having supplied
    /// one.
    /// </summary>
    OssClient client = null!;
    /// <summary>
    /// Supplies the bucket name for requests and the bucket and endpoint for composed URLs.
    /// </summary>
    OSSOptions config = null!;
    private readonly ILogger<AlicloudStorageService> _logger;

    public AlicloudStorageService
    (IOptions<OSSOptions> config
    , ILogger<AlicloudStorageService> logger)
    {

        this.config = config.Value;
        // The client and the bucket check are set up only when the endpoint and both keys are
        // non-empty; otherwise config keeps the given value and no client is built.
        if (config.Value != null && !string.IsNullOrEmpty(config.Value.Endpoint) && !string.IsNullOrEmpty(config.Value.AccessKey) && !string.IsNullOrEmpty(config.Value.SecretKey))
        {
            client = new OssClient(config.Value.Endpoint, config.Value.AccessKey, config.Value.SecretKey);

            // A bucket counts as existing when a name returned by ListBuckets matches the
            // configured name exactly.
            var checkExistBucket = client.ListBuckets().Any(x => x.Name == config.Value.BucketName);
            if (!checkExistBucket)
            {
                var request = new CreateBucketRequest(config.Value.BucketName)
                {
                    ACL = CannedAccessControlList.PublicRead,
                    DataRedundancyType = DataRedundancyType.ZRS
                };
                client.CreateBucket(request);
            }
        }
        // The logger is assigned after the bucket work, so an exception from listing or creating
        // the bucket leaves the constructor before this null check runs.
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public StorageType Type => StorageType.Alicloud;

    /// <summary>
    /// Deletes item.KeyValue from the configured bucket with the shared client.
    /// </summary>
    public async Task<StorageResponse> DeleteAsync(StorageEntity item)
    {
        var response = new StorageResponse();
        try
        {
            client.DeleteObject(config.BucketName, item.KeyValue);
            response.Status = true;
        }
        catch (Exception ex)
        {
            response.Status = false;
            response.Message = ex.Message;
            _logger.LogError(ex, "{MethodName}: Error encountered on server. Message:'" + ex.Message + "' when writing an object", nameof(client.DeleteObject));
        }

        return response;
    }

    /// <summary>
    /// Reads the whole object into a byte array. The URL is https, then the bucket name, a dot, the
    /// configured endpoint, a slash and the key.
    /// </summary>
    public async Task<StorageResponse> GetAsync(StorageEntity item)
    {
        var response = new StorageResponse();
        try
        {
            using OssObject obj = client.GetObject(config.BucketName, item.KeyValue);
            response.Status = true;
            var url = "https://" + config.BucketName + "." + config.Endpoint + "/" + obj.Key;
            using (var memoryStream = new MemoryStream())
            {
                obj.Content.CopyTo(memoryStream);
                // ToArray takes a copy, so the bytes survive the disposal of both the memory
                // stream and the OSS object.
                response.Items = new List<StorageItem>() { new StorageItem() { Url = url, Name = obj.Key, Content = memoryStream.ToArray() } };
            }
        }
        catch (Exception ex)
        {
            response.Status = false;
            response.Message = ex.Message;
            _logger.LogError(ex, "{MethodName}: Error encountered on server. Message:'" + ex.Message + "' when writing an object", nameof(GetAsync));
        }

        return response;
    }

    /// <summary>
    /// Returns the body as a MemoryStream together with the content type from the object metadata.
    /// The OSS object is disposed when the method returns, after its content has been copied.
    /// </summary>
    public async Task<StorageResponse> GetStreamAsync(StorageEntity item)
    {
        var response = new StorageResponse();
        try
        {
            using OssObject obj = client.GetObject(config.BucketName, item.KeyValue);
            response.Status = true;
            var url = "https://" + config.BucketName + "." + config.Endpoint + "/" + obj.Key;
            var contentType = obj.Metadata.ContentType;
            // This stream is not disposed here; it is rewound so the caller reads from the start.
            var outputStream = new MemoryStream();
            obj.Content.CopyTo(outputStream);
            outputStream.Position = 0;
            response.Items = new List<StorageItem>() { new StorageItem() { Url = url, Name = obj.Key, ContentStream = outputStream, ContentType = contentType } };

        }
        catch (Exception ex)
        {
            response.Status = false;
            response.Message = ex.Message;
            _logger.LogError(ex, "{MethodName}: Error encountered on server. Message:'" + ex.Message + "' when writing an object", nameof(GetStreamAsync));
        }

        return response;
    }

    /// <summary>
    /// Returns a name and a URL for each key under the prefix, without downloading content.
    /// </summary>
    public async Task<StorageResponse> ListAsync(StorageEntity item)
    {
        var response = new StorageResponse();
        try
        {
            // Only keys under the requested prefix are listed. The service returns a page at a
            // time, so pages are read from each next marker until the listing is no longer truncated.
            var request = new ListObjectsRequest(config.BucketName) { Prefix = item.KeyValue };
            var items = new List<StorageItem>();
            ObjectListing list;
            do
            {
                list = client.ListObjects(request);
                foreach(var obj in list.ObjectSummaries)
                {
                    var url = "https://" + config.BucketName + "." + config.Endpoint + "/" + obj.Key;
                    var itemName = obj.Key;
                    items.Add(new StorageItem { Url = url, Name = itemName });
                }
                // Passing NextMarker makes the next page begin after the last key returned; the
                // loop ends when a listing reports that it is not truncated.
                request.Marker = list.NextMarker;
            }
            while (list.IsTruncated);

            // Results are published only after the final page, so a failure on any page leaves
            // Items unset.
            response.Status = true;
            response.Items = items;
        }
        catch (Exception ex)
        {
            response.Status = false;
            response.Message = ex.Message;
            _logger.LogError(ex, "{MethodName}: Error encountered on server. Message:'" + ex.Message + "' when writing an object", nameof(ListAsync));
        }

        return response;

    }

    /// <summary>
    /// Replaces config and the shared client with the given options, repeats the constructor's
    /// bucket check and creation, and returns this instance for chaining.
    /// </summary>
    public IStorageService LoadOption(OSSOptions option = null)
    {
        config = option;
        client = new OssClient(config.Endpoint, config.AccessKey, config.SecretKey);

        var checkExistBucket = client.ListBuckets().Any(x => x.Name == config.BucketName);
        if (!checkExistBucket)
        {
            var request = new CreateBucketRequest(config.BucketName)
            {
                ACL = CannedAccessControlList.PublicRead,
                DataRedundancyType = DataRedundancyType.ZRS
            };
            client.CreateBucket(request);
        }
        return this;
    }

    /// <summary>
    /// Only OSS options are accepted here; the overloads for the other providers throw
    /// NotSupportedException.
    /// </summary>
    public IStorageService LoadOption(AWSOptions option = null) => throw new NotSupportedException();
    public IStorageService LoadOption(AzureStorageOptions option = null) => throw new NotSupportedException();

    public async Task<StorageResponse> UploadAsync(UploadStorageEntity item)
    {
        var response = new StorageResponse();
        // Stays null until the upload has been initiated, so the catch aborts only an upload that
        // actually exists.
        string uploadId = null;
        try
        {
            // Create the request.
            var initiateMultipartUploadRequest = new InitiateMultipartUploadRequest(config.BucketName, item.KeyValue);
            // Initiate the upload. A failure here is reported like any other, with no abort to send.
            var initResult = client.InitiateMultipartUpload(initiateMultipartUploadRequest);
            uploadId = initResult.UploadId;
            using (var content = new MemoryStream(item.BytesData))
            {
                // Parts are 800 KiB, which is 819,200 bytes.
                int partSize = 800 * 1024;

                long contentLength = content.Length;
                // Calculate the number of parts for the multipart upload.
                long partCount = contentLength / partSize;
                // A remainder adds a final short part. For 2,000,000 bytes, 2,000,000 / 819,200 is
                // 2 with 361,600 left over, giving 3 parts. With no bytes, partCount is 0 and no
                // part is uploaded before completion.
                if (contentLength % partSize != 0)
                {
                    partCount++;
                }

                // Upload the parts.
                var partETags = new List<PartETag>();
                // Counts the failures of the current part. The catch filter increments it and each
                // successful part resets it, so the limit applies to each part separately.
                var retries = 0;
                for (var i = 0; i < partCount; i++)
                {
                    try
                    {
                        var skipBytes = (long)partSize * i;
                        // Seeking on every attempt lets a retry re-read the part from its first
                        // byte.
                        content.Seek(skipBytes, SeekOrigin.Begin);
                        // The last part takes only what remains. In the 2,000,000-byte example,
                        // part 3 starts at 1,638,400 and sends 361,600 bytes.
                        var size = partSize < contentLength - skipBytes ? partSize : contentLength - skipBytes;
                        var uploadPartRequest = new UploadPartRequest(config.BucketName, item.KeyValue, uploadId)
                        {
                            InputStream = content,
                            PartSize = size,
                            PartNumber = i + 1
                        };

                        var uploadPartResult = client.UploadPart(uploadPartRequest);
                        // ETags are collected in part order, and the completion request below
                        // needs all of them to assemble the object.
                        partETags.Add(uploadPartResult.PartETag);
                        retries = 0;
                    }
                    catch when (++retries <= 3)
                    {
                        // A failed part is retried with the same index up to 3 times; a part that
                        // still fails goes to the outer catch, which aborts the upload.
                        i--;
                        continue;
                    }
                }

                // Complete the upload.
                var completeMultipartUploadRequest = new CompleteMultipartUploadRequest(config.BucketName, item.KeyValue, uploadId);
                foreach (var partETag in partETags)
                {
                    completeMultipartUploadRequest.PartETags.Add(partETag);
                }

                // Completion joins the uploaded parts into a single object under item.KeyValue.
                var completeMultipartUploadResult = client.CompleteMultipartUpload(completeMultipartUploadRequest);
                // Metadata
                ObjectMetadata metadata = new ObjectMetadata
                {
                    ContentType = MimeTypes.GetMimeType(item.KeyValue),
                    ContentLength = content.Length,
                    ContentDisposition = item.OptionalMetadata?.ContentDisposition ?? "attachment",
                    CacheControl = "no-cache, no-store, must-revalidate" // Use this for no cache
                };

                // Metadata is applied after completion. MimeKit picks the content type from the
                // key's file extension, content disposition defaults to attachment, and caching is
                // disabled. The item's own ContentType is only echoed in the response.
                client.ModifyObjectMeta(bucketName: config.BucketName, key: item.KeyValue, metadata: metadata);
                // The URL uses the key returned by completion, in the same form as in GetAsync.
                var url = "https://" + config.BucketName + "." + config.Endpoint + "/" + completeMultipartUploadResult.Key;
                response.Status = true;
                response.Items = new List<StorageItem>() { new StorageItem() { Name = item.KeyValue, Url = url, ContentType = item.ContentType } };
            }

        }
        catch (Exception ex)
        {
            // Aborting discards any parts already uploaded under this uploadId.
            if (uploadId != null)
            {
                var abortMultipartUploadRequest = new AbortMultipartUploadRequest(config.BucketName, item.KeyValue, uploadId);
                client.AbortMultipartUpload(abortMultipartUploadRequest);
            }

            response.Status = false;
            response.Message = ex.Message;
            _logger.LogError(ex, "{MethodName}: Error encountered on server. Message:'" + ex.Message + "' when writing an object", nameof(UploadAsync));
        }

        return response;
    }


}
