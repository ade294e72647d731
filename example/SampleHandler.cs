using EvreTix.Core.Common.Interface;

/// <summary>
/// Handles each SampleMessage that KafkaHostedService consumes: logs its key and text.
/// </summary>
public class SampleHandler : IConsumerHandler<SampleMessage>
{
    private readonly ILogger<SampleHandler> _logger;

    public SampleHandler(ILogger<SampleHandler> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public Task ProcessMessage(Guid key, SampleMessage param)
    {
        _logger.LogInformation("Sample message {Key}: {Text}", key, param.Text);
        return Task.CompletedTask;
    }
}
