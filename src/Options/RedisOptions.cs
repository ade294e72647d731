/*
 * Redis settings: endpoint list, separate primary and reader hosts and passwords, shared port, SSL
 * flag and certificate path.
 */
namespace EvreTix.Core.Common.Options
{
    public class RedisOptions
    {
        public string Endpoints { get; set; }
        public string HostPrimary { get; set; }
        public string HostReader { get; set; }
        public int Port { get; set; }
        public string PasswordPrimary { get; set; }
        public string PasswordReader { get; set; }
        public bool Ssl { get; set; }
        public string CertPath { get; set; }

    }
}
