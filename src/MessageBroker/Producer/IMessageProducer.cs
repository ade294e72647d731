/*
 * Declares publishing a message through Confluent.Kafka, returning a delivery result with string
 * key and value.
 */
using Confluent.Kafka;

namespace EvreTix.Core.Common.MessageBroker.Producer
{
    public interface IMessageProducer
    {
        Task<DeliveryResult<string, string>> Publish<P>(P param, CancellationToken cancellationToken = default);
    }
}
