/*
 * Declares a lookup of a Consul AgentService by its name.
 */
using Consul;

namespace EvreTix.Core.Common.Consul
{
    public interface IConsulServicesRegistry
    {
        Task<AgentService> GetAsync(string name);
    }
}
