/*
 * Picks one instance of a named service from the local Consul agent, spreading calls across
 * instances. It remembers the IDs already handed out for each name and picks at random among the
 * instances not yet used. It clears that memory when its size equals the number of instances
 * found.
 */
using Consul;

namespace EvreTix.Core.Common.Consul
{
    public class ConsulServicesRegistry : IConsulServicesRegistry
    {
        private readonly IConsulClient _client;
        private readonly Random _random = new();
        private readonly IDictionary<string, ISet<string>> _usedServices = new Dictionary<string, ISet<string>>();

        public ConsulServicesRegistry(IConsulClient client)
        {
            _client = client;
        }

        public async Task<AgentService> GetAsync(string name)
        {
            var services = await _client.Agent.Services();
            var serviceDetails = GetServices(services.Response, name);
            if (!serviceDetails.Any())
            {
                return null;
            }

            if (!_usedServices.ContainsKey(name))
            {
                _usedServices[name] = new HashSet<string>();
            }
            else if (serviceDetails.Count == _usedServices[name].Count)
            {
                // Starts a new round once every instance has been used; for example, with 3 stable
                // instances, calls 1 to 3 return each one once and call 4 starts over.
                _usedServices[name].Clear();
            }

            return GetService(serviceDetails, name);
        }

        private AgentService GetService(IList<AgentService> services, string name)
        {
            AgentService service = null;
            var availableServices = services.Where(s => !_usedServices[name].Contains(s.ID)).ToList();

            if (availableServices.Any())
            {
                service = availableServices[_random.Next(0, availableServices.Count)];
            }
            else
            {
                // Reached when every instance found is already marked used; it returns the first
                // instance and restarts the set with only that instance's ID.
                service = services.First();
                _usedServices[name].Clear();
            }

            _usedServices[name].Add(service.ID);

            return service;
        }

        /// <summary>
        /// Names match ignoring case; a null service map gives an empty list, so GetAsync returns
        /// null.
        /// </summary>
        private IList<AgentService> GetServices(IDictionary<string, AgentService> allServices, string name)
            => allServices?.Where(s => s.Value.Service.Equals(name, StringComparison.InvariantCultureIgnoreCase))
                .Select(x => x.Value)
                .ToList() ?? new List<AgentService>();
    }
}
