/*
 * Object-storage settings: endpoint, access and secret keys, bucket name.
 */
namespace EvreTix.Core.Common.Options
{
    public class OSSOptions
    {
        public string Endpoint { get; set; }
        public string AccessKey { get; set; }
        public string SecretKey { get; set; }
        public string BucketName { get; set; }
    }
}
