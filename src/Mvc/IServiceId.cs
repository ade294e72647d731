/*
 * Declares a service identifier exposed as a read-only string Id.
 */
namespace EvreTix.Core.Common.Mvc
{
    public interface IServiceId
    {
        string Id { get; }
    }
}
