using EvreTix.Core.Common.Interface;

/// <summary>
/// The message the example publishes (POST /messages) and consumes through KafkaHostedService.
/// </summary>
public class SampleMessage : IConsumer
{
    public string Text { get; set; }
}
