/*
 * Configuration shape for AWS, nesting S3 credentials, bucket name and region under an S3
 * property.
 */
namespace EvreTix.Core.Common.Options
{
    public class AWSOptions
    {
        public S3Options S3 { get; set; }
    }

    public class S3Options
    {
        public string AccessKey { get; set; }
        public string SecretAccessKey { get; set; }
        public string BucketName { get; set; }
        public string Region { get; set; }

    }
}
