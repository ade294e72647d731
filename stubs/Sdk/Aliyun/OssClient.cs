// Stands in for the Alicloud OSS SDK (Aliyun.OSS), which NuGet does not serve here: only the members
// AlicloudStorageService calls, keeping buckets and objects in memory per endpoint.
namespace Aliyun.OSS;

public enum CannedAccessControlList
{
    PublicRead
}

public enum DataRedundancyType
{
    ZRS
}

public class Bucket
{
    public string Name { get; set; }
}

public class CreateBucketRequest
{
    public CreateBucketRequest(string bucketName)
    {
        BucketName = bucketName;
    }

    public string BucketName { get; }
    public CannedAccessControlList ACL { get; set; }
    public DataRedundancyType? DataRedundancyType { get; set; }
}

public class ObjectMetadata
{
    public string ContentType { get; set; }
    public long ContentLength { get; set; }
    public string ContentDisposition { get; set; }
    public string CacheControl { get; set; }
}

public class OssObject : IDisposable
{
    public string Key { get; set; }
    public Stream Content { get; set; }
    public ObjectMetadata Metadata { get; set; }

    public void Dispose() => Content?.Dispose();
}

public class OssObjectSummary
{
    public string Key { get; set; }
}

public class ListObjectsRequest
{
    public ListObjectsRequest(string bucketName)
    {
        BucketName = bucketName;
    }

    public string BucketName { get; }
    public string Prefix { get; set; }
    public string Marker { get; set; }
}

public class ObjectListing
{
    public List<OssObjectSummary> ObjectSummaries { get; } = new List<OssObjectSummary>();
    public bool IsTruncated { get; set; }
    public string NextMarker { get; set; }
}

public class PartETag
{
    public PartETag(int partNumber, string eTag)
    {
        PartNumber = partNumber;
        ETag = eTag;
    }

    public int PartNumber { get; }
    public string ETag { get; }
}

public class InitiateMultipartUploadRequest
{
    public InitiateMultipartUploadRequest(string bucketName, string key)
    {
        BucketName = bucketName;
        Key = key;
    }

    public string BucketName { get; }
    public string Key { get; }
}

public class InitiateMultipartUploadResult
{
    public string UploadId { get; set; }
}

public class UploadPartRequest
{
    public UploadPartRequest(string bucketName, string key, string uploadId)
    {
        BucketName = bucketName;
        Key = key;
        UploadId = uploadId;
    }

    public string BucketName { get; }
    public string Key { get; }
    public string UploadId { get; }
    public Stream InputStream { get; set; }
    public long? PartSize { get; set; }
    public int? PartNumber { get; set; }
}

public class UploadPartResult
{
    public PartETag PartETag { get; set; }
}

public class CompleteMultipartUploadRequest
{
    public CompleteMultipartUploadRequest(string bucketName, string key, string uploadId)
    {
        BucketName = bucketName;
        Key = key;
        UploadId = uploadId;
    }

    public string BucketName { get; }
    public string Key { get; }
    public string UploadId { get; }
    public IList<PartETag> PartETags { get; } = new List<PartETag>();
}

public class CompleteMultipartUploadResult
{
    public string Key { get; set; }
}

public class AbortMultipartUploadRequest
{
    public AbortMultipartUploadRequest(string bucketName, string key, string uploadId)
    {
        BucketName = bucketName;
        Key = key;
        UploadId = uploadId;
    }

    public string BucketName { get; }
    public string Key { get; }
    public string UploadId { get; }
}

public class OssClient
{
    private class Upload
    {
        public string BucketName;
        public string Key;
        public SortedDictionary<int, byte[]> Parts = new SortedDictionary<int, byte[]>();
    }

    private class Store
    {
        public Dictionary<string, Dictionary<string, (byte[] Data, ObjectMetadata Metadata)>> Buckets = new();
        public Dictionary<string, Upload> Uploads = new();
    }

    private static readonly Dictionary<string, Store> _stores = new Dictionary<string, Store>();
    private readonly Store _store;

    /// <summary>
    /// The SDK client signs each request with the key pair and sends it to the endpoint, but this
    /// stub ignores both keys, so any credentials work.
    /// </summary>
    public OssClient(string endpoint, string accessKeyId, string accessKeySecret)
    {
        lock (_stores)
        {
            if (!_stores.TryGetValue(endpoint, out _store))
            {
                _stores[endpoint] = _store = new Store();
            }
        }
    }

    public IEnumerable<Bucket> ListBuckets()
    {
        lock (_store)
        {
            return _store.Buckets.Keys.Select(name => new Bucket { Name = name }).ToList();
        }
    }

    /// <summary>
    /// The request's ACL and DataRedundancyType are ignored here, while the SDK sends them with the
    /// bucket creation.
    /// </summary>
    public void CreateBucket(CreateBucketRequest request)
    {
        lock (_store)
        {
            if (!_store.Buckets.TryAdd(request.BucketName, new()))
            {
                throw new InvalidOperationException("BucketAlreadyExists: " + request.BucketName);
            }
        }
    }

    public InitiateMultipartUploadResult InitiateMultipartUpload(InitiateMultipartUploadRequest request)
    {
        lock (_store)
        {
            BucketOf(request.BucketName);
            var uploadId = Guid.NewGuid().ToString("N");
            _store.Uploads[uploadId] = new Upload { BucketName = request.BucketName, Key = request.Key };
            return new InitiateMultipartUploadResult { UploadId = uploadId };
        }
    }

    public UploadPartResult UploadPart(UploadPartRequest request)
    {
        var data = new byte[request.PartSize ?? 0];
        request.InputStream.ReadExactly(data);
        lock (_store)
        {
            UploadOf(request.BucketName, request.Key, request.UploadId).Parts[request.PartNumber.Value] = data;
        }
        return new UploadPartResult { PartETag = new PartETag(request.PartNumber.Value, Convert.ToHexString(System.Security.Cryptography.MD5.HashData(data))) };
    }

    /// <summary>
    /// The service rejects parts that are out of ascending order and parts other than the last that
    /// are under 100 KB; this stub sorts the parts itself and accepts any size.
    /// </summary>
    public CompleteMultipartUploadResult CompleteMultipartUpload(CompleteMultipartUploadRequest request)
    {
        lock (_store)
        {
            var upload = UploadOf(request.BucketName, request.Key, request.UploadId);
            var joined = new MemoryStream();
            foreach (var partETag in request.PartETags.OrderBy(x => x.PartNumber))
            {
                if (!upload.Parts.TryGetValue(partETag.PartNumber, out var part) || Convert.ToHexString(System.Security.Cryptography.MD5.HashData(part)) != partETag.ETag)
                {
                    throw new InvalidOperationException("InvalidPart: part " + partETag.PartNumber + " was not uploaded or its ETag differs");
                }
                joined.Write(part);
            }
            _store.Buckets[request.BucketName][request.Key] = (joined.ToArray(), new ObjectMetadata { ContentLength = joined.Length });
            _store.Uploads.Remove(request.UploadId);
            return new CompleteMultipartUploadResult { Key = request.Key };
        }
    }

    public void AbortMultipartUpload(AbortMultipartUploadRequest request)
    {
        lock (_store)
        {
            UploadOf(request.BucketName, request.Key, request.UploadId);
            _store.Uploads.Remove(request.UploadId);
        }
    }

    public void ModifyObjectMeta(string bucketName, string key, ObjectMetadata metadata)
    {
        lock (_store)
        {
            var bucket = BucketOf(bucketName);
            var data = ObjectOf(bucket, key).Data;
            bucket[key] = (data, new ObjectMetadata { ContentType = metadata.ContentType, ContentLength = data.Length, ContentDisposition = metadata.ContentDisposition, CacheControl = metadata.CacheControl });
        }
    }

    public OssObject GetObject(string bucketName, string key)
    {
        lock (_store)
        {
            var stored = ObjectOf(BucketOf(bucketName), key);
            return new OssObject { Key = key, Content = new MemoryStream(stored.Data, false), Metadata = stored.Metadata };
        }
    }

    // As the service does by default, a listing holds at most 100 keys after the marker, in key order,
    // and names the last of them as the next marker when more follow.
    public ObjectListing ListObjects(ListObjectsRequest request)
    {
        lock (_store)
        {
            var keys = BucketOf(request.BucketName).Keys
                .Where(key => key.StartsWith(request.Prefix ?? "", StringComparison.Ordinal) && string.CompareOrdinal(key, request.Marker ?? "") > 0)
                .Order(StringComparer.Ordinal).ToList();
            var listing = new ObjectListing { IsTruncated = keys.Count > 100, NextMarker = keys.Count > 100 ? keys[99] : null };
            listing.ObjectSummaries.AddRange(keys.Take(100).Select(key => new OssObjectSummary { Key = key }));
            return listing;
        }
    }

    public void DeleteObject(string bucketName, string key)
    {
        lock (_store)
        {
            var bucket = BucketOf(bucketName);
            ObjectOf(bucket, key);
            bucket.Remove(key);
        }
    }

    /// <summary>
    /// Failures here are InvalidOperationException with the error code at the start of the message,
    /// whereas the SDK throws OssException with the code in ErrorCode.
    /// </summary>
    private Dictionary<string, (byte[] Data, ObjectMetadata Metadata)> BucketOf(string bucketName)
        => _store.Buckets.TryGetValue(bucketName ?? "", out var bucket) ? bucket : throw new InvalidOperationException("NoSuchBucket: The specified bucket does not exist: " + bucketName);

    private static (byte[] Data, ObjectMetadata Metadata) ObjectOf(Dictionary<string, (byte[] Data, ObjectMetadata Metadata)> bucket, string key)
        => bucket.TryGetValue(key ?? "", out var stored) ? stored : throw new InvalidOperationException("NoSuchKey: The specified key does not exist: " + key);

    private Upload UploadOf(string bucketName, string key, string uploadId)
        => _store.Uploads.TryGetValue(uploadId ?? "", out var upload) && upload.BucketName == bucketName && upload.Key == key ? upload : throw new InvalidOperationException("NoSuchUpload: The specified upload does not exist: " + uploadId);
}
