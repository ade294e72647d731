namespace EvreTix.Core.Common.Interface
{
    /// <summary>
    /// Marks a message type that KafkaHostedService consumes.
    /// </summary>
    public interface IConsumer
    {
    }
}
