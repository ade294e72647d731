namespace EvreTix.Core.Common.Options
{
    /// <summary>
    /// OAuth provider settings. AppleOAuthValidator reads Apple's TeamId, ClientId, KeyId and
    /// PrivateKey; the Google section is not read by GoogleOAuthValidator.
    /// </summary>
    public class OAuthOptions
    {
        public AppleOption Apple { get; set; }
        public GoogleOption Google { get; set; }
    }

    public class AppleOption
    {
        public bool Enabled { get; set; }
        public string Authority { get; set; }
        public string ClientId { get; set; }
        public string CallbackUrl { get; set; }
        public string TeamId { get; set; }
        /// <summary>
        /// Base64 PKCS#8 EC private key, imported by AppleOAuthValidator to sign its client secret.
        /// </summary>
        public string PrivateKey { get; set; }
        public string KeyId { get; set; }
        public string AndroidPackageId { get; set; }
    }

    public class GoogleOption
    {
        public bool Enabled { get; set; }
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
    }
}
