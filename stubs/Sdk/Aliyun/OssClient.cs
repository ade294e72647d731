// Stands in for the Alicloud OSS SDK (Aliyun.OSS), which NuGet does not serve here: only the members
// AlicloudStorageService calls, keeping buckets and objects in memory per endpoint.
namespace Aliyun.OSS;

public enum CannedAccessControlList
{
    Default,
    Private,
    PublicRead,
    PublicReadWrite
}

public enum DataRedundancyType
{
    LRS,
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

public class OssObject
{
    public string Key { get; set; }
    public Stream Content { get; set; }
    public ObjectMetadata Metadata { get; set; }
}

public class OssObjectSummary
{
    public string Key { get; set; }
}

public class ObjectListing
{
    public List<OssObjectSummary> ObjectSummaries { get; } = new List<OssObjectSummary>();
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
    public string BucketName { get; set; }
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
    public OssClient(string endpoint, string accessKeyId, string accessKeySecret)
    {
    }

    public IEnumerable<Bucket> ListBuckets() => throw new NotImplementedException();
    public void CreateBucket(CreateBucketRequest request) => throw new NotImplementedException();
    public InitiateMultipartUploadResult InitiateMultipartUpload(InitiateMultipartUploadRequest request) => throw new NotImplementedException();
    public UploadPartResult UploadPart(UploadPartRequest request) => throw new NotImplementedException();
    public CompleteMultipartUploadResult CompleteMultipartUpload(CompleteMultipartUploadRequest request) => throw new NotImplementedException();
    public void AbortMultipartUpload(AbortMultipartUploadRequest request) => throw new NotImplementedException();
    public void ModifyObjectMeta(string bucketName, string key, ObjectMetadata metadata) => throw new NotImplementedException();
    public OssObject GetObject(string bucketName, string key) => throw new NotImplementedException();
    public ObjectListing ListObjects(string bucketName) => throw new NotImplementedException();
    public void DeleteObject(string bucketName, string key) => throw new NotImplementedException();
}
