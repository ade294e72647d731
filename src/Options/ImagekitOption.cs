namespace EvreTix.Core.Common.Options
{
    /// <summary>
    /// ImageKit settings: public and private keys, URL and path.
    /// </summary>
    public class ImagekitOption
    {
        public string PublicKey { get; set; }
        public string PrivateKey { get; set; }
        public string Url { get; set; }
        public string Path { get; set; }
    }
}
