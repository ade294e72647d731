/*
 * Declares processing a message of type P, which must implement IConsumer, under a Guid key.
 */
namespace EvreTix.Core.Common.Interface
{
    public interface IConsumerHandler<P> where P : IConsumer
    {
        Task ProcessMessage(Guid key, P param);
    }
}
