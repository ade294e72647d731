namespace EvreTix.Core.Common.Options
{
    /// <summary>
    /// Mail settings: server, port, SSL and authentication flags, credentials, sender/from
    /// addresses and IsGateway flag.
    /// </summary>
    public class EmailOptions
    {
        public string Server { get; set; }
        public string Sender { get; set; }
        public string From { get; set; }
        public int Port { get; set; }
        public bool Ssl { get; set; }
        public bool RequiredAuthentication { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public bool IsGateway { get; set; }
    }
}
