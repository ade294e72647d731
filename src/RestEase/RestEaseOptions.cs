/*
 * Settings for RestEase clients: a load balancer value and a list of named services, each with the
 * scheme, host and port used to reach it.
 */
namespace EvreTix.Core.Common.RestEase
{

    public class RestEaseOptions
    {
        public string LoadBalancer { get; set; }
        public IEnumerable<Service> Services { get; set; }

        public class Service
        {
            public string Name { get; set; }
            public string Scheme { get; set; }
            public string Host { get; set; }
            public int Port { get; set; }
        }
    }
}
