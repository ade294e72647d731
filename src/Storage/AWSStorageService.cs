/*
 * Stores, reads, lists and deletes objects in a single Amazon S3 bucket. The constructor passes
 * the injected options to LoadOption, which stores the credentials, bucket name and region; later
 * LoadOption calls replace them. Each operation opens its own AmazonS3Client from those stored
 * values and disposes it when done, so a settings change applies from the next call on. Operations
 * report failure through the returned StorageResponse instead of throwing: on an exception Status
 * is false, Message holds the exception text and the error is logged. Object URLs are built
 * locally from the bucket, region and key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Amazon;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Transfer;
using EvreTix.Core.Common.Entities;
using EvreTix.Core.Common.Enums;
using EvreTix.Core.Common.Options;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace EvreTix.Core.Common.Storage;

public class AWSStorageService : IStorageService
{
    private readonly ILogger<AWSStorageService> _logger;
    private readonly IOptions<AWSOptions> _option;

    public StorageType Type => StorageType.AWSS3;

    /// <summary>
    /// These connection settings are filled by LoadOption and read by every operation when it
    /// builds its client, so changing them affects only calls made afterwards.
    /// </summary>
    private string _S3AccessKeyId { get; set; }
    private string _S3SecretAccessKey { get; set; }
    private string _BucketName { get; set; }
    private RegionEndpoint _Region { get; set; }

    public AWSStorageService(ILogger<AWSStorageService> logger, IOptions<AWSOptions> option)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _option = option ?? throw new ArgumentNullException(nameof(option));
        // The injected value is passed explicitly, so this first load always takes the non-null
        // branch of LoadOption.
        LoadOption(_option.Value);
    }

    /// <summary>
    /// Removes the object at item.KeyValue from the configured bucket. Status becomes true as soon
    /// as the request returns without an exception.
    /// </summary>
    public async Task<StorageResponse> DeleteAsync(StorageEntity item)
    {
        var response = new StorageResponse();
        try
        {
            using (var client = new AmazonS3Client(_S3AccessKeyId, _S3SecretAccessKey, _Region))
            {
                var deleteObjectRequest = new DeleteObjectRequest()
                {
                    BucketName = this._BucketName,
                    Key = item.KeyValue
                };
                await client.DeleteObjectAsync(deleteObjectRequest);
                response.Status = true;
            }
        }
        catch (AmazonS3Exception ex)
        {
            // Service-side errors land in this more specific clause, which has to come before the
            // general one; both fill the response the same way.
            response.Status = false;
            response.Message = ex.Message;
            _logger.LogError(ex, "{MethodName}: Error encountered on server. Message:'" + ex.Message + "' when writing an object", nameof(DeleteAsync));
        }
        catch (Exception ex)
        {
            response.Status = false;
            response.Message = ex.Message;
            _logger.LogError(ex, "{MethodName}: Unknown encountered on server. Message:'" + ex.Message + "' when deleting an object", nameof(DeleteAsync));
        }

        return response;
    }

    /// <summary>
    /// Downloads the whole object into memory and returns it as a byte array in one StorageItem.
    /// The URL is the bucket name, s3, the region's system name and amazonaws.com joined by dots,
    /// then a slash and the key.
    /// </summary>
    public async Task<StorageResponse> GetAsync(StorageEntity item)
    {
        var response = new StorageResponse();
        try
        {
            using (var client = new AmazonS3Client(_S3AccessKeyId, _S3SecretAccessKey, _Region))
            {
                using GetObjectResponse res = await client.GetObjectAsync(_BucketName, item.KeyValue);
                // Set before the body is copied, but a failure during the copy still reaches a
                // catch that resets it to false.
                response.Status = true;
                var url = $"https://{_BucketName}.s3.{_Region.SystemName}.amazonaws.com" + "/" + res.Key;
                using (MemoryStream outputStream = new MemoryStream())
                {
                    res.ResponseStream.CopyTo(outputStream);
                    // ToArray copies the buffer, so the array stays valid after the memory stream
                    // is disposed at the end of this block.
                    response.Items = new List<StorageItem>() { new StorageItem() { Url = url, Name = res.Key, Content = outputStream.ToArray() } };
                }
            }
        }
        catch (AmazonS3Exception ex)
        {
            response.Status = false;
            response.Message = ex.Message;
            _logger.LogError(ex, "{MethodName}: Error encountered on server. Message:'" + ex.Message + "' when writing an object", nameof(GetAsync));
        }
        catch (Exception ex)
        {
            response.Status = false;
            response.Message = ex.Message;
            _logger.LogError(ex, "{MethodName}: Unknown encountered on server. Message:'" + ex.Message + "' when deleting an object", nameof(GetAsync));
        }

        return response;
    }

    /// <summary>
    /// Works like GetAsync, but returns the body as a MemoryStream together with the content type
    /// read from the response headers. The stream is not disposed here, so the caller owns it.
    /// </summary>
    public async Task<StorageResponse> GetStreamAsync(StorageEntity item)
    {
        var response = new StorageResponse();
        try
        {
            using (var client = new AmazonS3Client(_S3AccessKeyId, _S3SecretAccessKey, _Region))
            {
                using GetObjectResponse res = await client.GetObjectAsync(_BucketName, item.KeyValue);
                response.Status = true;
                var url = $"https://{_BucketName}.s3.{_Region.SystemName}.amazonaws.com" + "/" + res.Key;
                var contentType = res.Headers.ContentType;
                // Copied out before the client is disposed, and rewound so the caller reads from the
                // start.
                MemoryStream outputStream = new MemoryStream();
                res.ResponseStream.CopyTo(outputStream);
                outputStream.Position = 0;
                response.Items = new List<StorageItem>() { new StorageItem() { Url = url, Name = res.Key, ContentStream = outputStream, ContentType = contentType } };
            }
        }
        catch (AmazonS3Exception ex)
        {
            response.Status = false;
            response.Message = ex.Message;
            _logger.LogError(ex, "{MethodName}: Error encountered on server. Message:'" + ex.Message + "' when writing an object", nameof(GetStreamAsync));
        }
        catch (Exception ex)
        {
            response.Status = false;
            response.Message = ex.Message;
            _logger.LogError(ex, "{MethodName}: Unknown encountered on server. Message:'" + ex.Message + "' when deleting an object", nameof(GetStreamAsync));
        }

        return response;
    }

    /// <summary>
    /// Returns a name and a URL for each key that starts with item.KeyValue, without downloading
    /// any content.
    /// </summary>
    public async Task<StorageResponse> ListAsync(StorageEntity item)
    {
        var response = new StorageResponse();
        try
        {
            using (var client = new AmazonS3Client(_S3AccessKeyId, _S3SecretAccessKey, _Region))
            {
                // Only keys under the requested prefix are listed. The service returns a page at a
                // time, so pages are read from each continuation token until one is not truncated.
                var request = new ListObjectsV2Request { BucketName = _BucketName, Prefix = item.KeyValue };
                var items = new List<StorageItem>();
                ListObjectsV2Response res;
                do
                {
                    res = await client.ListObjectsV2Async(request);
                    // A page with no keys has no S3Objects list.
                    foreach (var obj in res.S3Objects ?? new List<S3Object>())
                    {
                        var baseAWSUrl = $"https://{_BucketName}.s3.{_Region.SystemName}.amazonaws.com";
                        var itemName = obj.Key;
                        var url = baseAWSUrl + "/" + itemName;
                        items.Add(new StorageItem { Url = url, Name = itemName });
                    }
                    // Carrying the token forward makes the next request start after the last key
                    // of this page; the loop repeats only while IsTruncated is exactly true.
                    request.ContinuationToken = res.NextContinuationToken;
                }
                while (res.IsTruncated == true);

                // Items are published only after the last page. If any page request fails, the
                // catch returns no items at all, even those gathered from earlier pages.
                response.Status = true;
                response.Items = items;
            }
        }
        catch (AmazonS3Exception ex)
        {
            response.Status = false;
            response.Message = ex.Message;
            _logger.LogError(ex, "{MethodName}: Error encountered on server. Message:'" + ex.Message + "' when writing an object", nameof(ListAsync));
        }
        catch (Exception ex)
        {
            response.Status = false;
            response.Message = ex.Message;
            _logger.LogError(ex, "{MethodName}: Unknown encountered on server. Message:'" + ex.Message + "' when deleting an object", nameof(ListAsync));
        }

        return response;
    }

    /// <summary>
    /// Copies the S3 credentials, bucket and region from the given options, or from the injected
    /// options when null, and returns this instance so calls can be chained. The region name is
    /// resolved to a RegionEndpoint here, and every later URL uses its SystemName.
    /// </summary>
    public IStorageService LoadOption(AWSOptions option = null)
    {
        if (option == null)
        {
            this._S3AccessKeyId = _option.Value.S3.AccessKey;
            this._S3SecretAccessKey = _option.Value.S3.SecretAccessKey;
            this._BucketName = _option.Value.S3.BucketName;
            this._Region = RegionEndpoint.GetBySystemName(_option.Value.S3.Region);
        }
        else
        {
            this._S3AccessKeyId = option.S3.AccessKey;
            this._S3SecretAccessKey = option.S3.SecretAccessKey;
            this._BucketName = option.S3.BucketName;
            this._Region = RegionEndpoint.GetBySystemName(option.S3.Region);
        }

        return this;
    }

    /// <summary>
    /// This service accepts only AWS options, so the overloads for the other providers throw
    /// NotSupportedException.
    /// </summary>
    public IStorageService LoadOption(AzureStorageOptions option = null) => throw new NotSupportedException();
    public IStorageService LoadOption(OSSOptions option = null) => throw new NotSupportedException();

    /// <summary>
    /// Writes the bytes to a temporary file, then uploads that file with TransferUtility under
    /// item.KeyValue, using an ACL mapped from item.AccessRight and the Standard storage class.
    /// </summary>
    public async Task<StorageResponse> UploadAsync(UploadStorageEntity item)
    {
        string url = null;
        // The file is created before the try block, and the finally block below removes it whether
        // the upload succeeds or fails.
        string tempFileNamePath = Path.GetTempFileName();

        var response = new StorageResponse();
        try
        {
            using (MemoryStream ms = new MemoryStream(item.BytesData))
            {
                using (var client = new AmazonS3Client(_S3AccessKeyId, _S3SecretAccessKey, _Region))
                {
                    var fileTransferUtility = new TransferUtility(client);

                    // The using block closes the write handle before the upload, so
                    // TransferUtility can open the finished file by its path.
                    using (var fs = File.OpenWrite(tempFileNamePath))
                    {
                        ms.CopyTo(fs);
                    }

                    var cannedAccessLevel = S3CannedACL.Private;
                    // PUBLIC_READ and PUBLIC_READWRITE map to the matching canned ACLs; any other
                    // value leaves the object private.
                    switch (item.AccessRight)
                    {
                        case AccessRight.PUBLIC_READ:
                            cannedAccessLevel = S3CannedACL.PublicRead;
                            break;
                        case AccessRight.PUBLIC_READWRITE:
                            cannedAccessLevel = S3CannedACL.PublicReadWrite;
                            break;
                        default:
                            break;
                    }

                    var fileTransferUtilityRequest = new TransferUtilityUploadRequest
                    {
                        BucketName = _BucketName,
                        FilePath = tempFileNamePath,
                        StorageClass = S3StorageClass.Standard,
                        PartSize = ms.Length,
                        Key = item.KeyValue,
                        CannedACL = cannedAccessLevel,
                        ContentType = item.ContentType
                    };

                    await fileTransferUtility.UploadAsync(fileTransferUtilityRequest);
                    // The URL is built locally in the same form as in GetAsync, not read from the
                    // upload result.
                    url = $"https://{_BucketName}.s3.{_Region.SystemName}.amazonaws.com/{item.KeyValue}";
                    response.Status = true;
                    // The ContentType in the result repeats the requested value; nothing is read
                    // back from S3.
                    response.Items = new List<StorageItem>() { new StorageItem() { Name = item.KeyValue, Url = url, ContentType = item.ContentType } };
                }
            }
        }
        catch (AmazonS3Exception ex)
        {
            response.Status = false;
            response.Message = ex.Message;
            _logger.LogError(ex, "{MethodName}: Error encountered on server. Message:'" + ex.Message + "' when writing an object", nameof(UploadAsync));
        }
        catch (Exception ex)
        {
            response.Status = false;
            response.Message = ex.Message;
            _logger.LogError(ex, "{MethodName}: Error encountered on server. Message:'" + ex.Message + "' when writing an object", nameof(UploadAsync));
        }
        finally
        {
            // Deletion errors are swallowed so they cannot replace the upload result already
            // stored in response.
            try
            {
                File.Delete(tempFileNamePath);
            }
            catch { }
        }

        return response;
    }
}
