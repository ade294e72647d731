/*
 * Publishes messages through MessageProducer and checks that KafkaHostedService hands them to a
 * handler. The handler records each message in a KafkaCollector that the test polls. A topic is
 * the configured prefix followed by either the type's full name with dots turned into hyphens or
 * the topic set by KafkaMessage.
 */
using System.Collections.Concurrent;
using Confluent.Kafka;
using EvreTix.Core.Common.HostedService;
using EvreTix.Core.Common.Interface;
using EvreTix.Core.Common.MessageBroker.Attributes;
using EvreTix.Core.Common.MessageBroker.Producer;
using EvreTix.Core.Common.Options;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;
using Xunit;

namespace EvreTix.Core.Common.Tests;

/// <summary>
/// This type has no KafkaMessage attribute, so its topic is derived from its full type name.
/// </summary>
public class KafkaPlainMessage : IConsumer
{
    public string Text { get; set; }
}

[KafkaMessage(Topic = "tests-tagged")]
public class KafkaTaggedMessage : IConsumer
{
    public string Text { get; set; }
}

[KafkaMessage(Topic = "tests-unreadable")]
public class KafkaCheckedMessage : IConsumer
{
    public string Text { get; set; }
}

/// <summary>What the handlers were given, registered by the test for the hosted service to inject.</summary>
public class KafkaCollector
{
    /// <summary>
    /// A concurrent queue is used because the handler enqueues from the hosted service's thread
    /// while the test reads from its own.
    /// </summary>
    public ConcurrentQueue<(Guid Key, object Payload)> Received { get; } = new();
}

public class KafkaCollectingHandler<P> : IConsumerHandler<P> where P : IConsumer
{
    private readonly KafkaCollector _collector;

    public KafkaCollectingHandler(KafkaCollector collector)
    {
        _collector = collector;
    }

    public Task ProcessMessage(Guid key, P param)
    {
        _collector.Received.Enqueue((key, param));
        return Task.CompletedTask;
    }
}

public class KafkaTests
{
    private static readonly IConfiguration Settings = TestSettings.Configuration;
    /// <summary>
    /// With ProjectName "p" and Env "dev", the prefix is "p-dev-".
    /// </summary>
    private static readonly string Prefix = $"{Settings["Kafka:ProjectName"]}-{Settings["Env"]}-";

    [Fact]
    public async Task Publish_SendsJsonUnderGuidKeyToTopicNamedAfterType()
    {
        var producer = new MessageProducer(
            Microsoft.Extensions.Options.Options.Create(Settings.GetSection("Kafka").Get<KafkaOptions>()), Settings);
        var text = Guid.NewGuid().ToString();

        var result = await producer.Publish(new KafkaPlainMessage { Text = text });

        Assert.Equal(PersistenceStatus.Persisted, result.Status);
        // EvreTix.Core.Common.Tests.KafkaPlainMessage becomes the topic name once its dots are
        // turned into hyphens.
        Assert.Equal(Prefix + "EvreTix-Core-Common-Tests-KafkaPlainMessage", result.Topic);
        Assert.True(Guid.TryParse(result.Message.Key, out _));
        Assert.Equal(text, JsonConvert.DeserializeObject<KafkaPlainMessage>(result.Message.Value).Text);
    }

    [Fact]
    public async Task HostedService_HandsPublishedMessageToHandler()
    {
        var text = Guid.NewGuid().ToString();
        var got = await RoundTrip(new KafkaPlainMessage { Text = text }, "EvreTix-Core-Common-Tests-KafkaPlainMessage");
        Assert.Equal(text, got.Text);
    }

    [Fact]
    public async Task HostedService_ConsumesTopicNamedByKafkaMessage()
    {
        var text = Guid.NewGuid().ToString();
        var got = await RoundTrip(new KafkaTaggedMessage { Text = text }, "tests-tagged");
        Assert.Equal(text, got.Text);
    }

    [Fact]
    public async Task HostedService_SkipsMessagesItCannotRead_AndReadsOn()
    {
        // A key that is no Guid and a value that is no JSON come first; the next message still reaches the handler.
        var config = new ProducerConfig { BootstrapServers = $"{Settings["Kafka:Server"]}:{Settings["Kafka:Port"]}", AllowAutoCreateTopics = true };
        // A raw producer is used so that a non-Guid key and invalid JSON can be sent, which
        // MessageProducer would not produce.
        using (var raw = new ProducerBuilder<string, string>(config).Build())
        {
            await raw.ProduceAsync(Prefix + "tests-unreadable", new Message<string, string> { Key = "not-a-guid", Value = "{}" });
            await raw.ProduceAsync(Prefix + "tests-unreadable", new Message<string, string> { Key = Guid.NewGuid().ToString(), Value = "{not json" });
        }

        var text = Guid.NewGuid().ToString();
        var got = await RoundTrip(new KafkaCheckedMessage { Text = text }, "tests-unreadable");
        Assert.Equal(text, got.Text);
    }

    [Fact]
    public async Task HostedService_StopsWhileReading()
    {
        // StopAsync closes the consumer that the timer thread is reading from; closing it under a running
        // read corrupts native memory and ends the test process, which a few start-stop rounds bring out.
        for (var i = 0; i < 10; i++)
        {
            using var host = BuildHost<KafkaPlainMessage>(new KafkaCollector());
            await host.StartAsync();
            // The delays cycle through 0, 200, 400, 600 and 800 ms, so the stop lands at different
            // points of a read.
            await Task.Delay(200 * (i % 5));
            await host.StopAsync();
        }
    }

    private static IHost BuildHost<P>(KafkaCollector collector) where P : IConsumer
    {
        var builder = Host.CreateApplicationBuilder();
        builder.Configuration.AddConfiguration(Settings);
        builder.Configuration.AddInMemoryCollection(
            new Dictionary<string, string> { ["Kafka:GroupId"] = $"evretix-tests-{Guid.NewGuid()}" });
        builder.Services.Configure<KafkaOptions>(builder.Configuration.GetSection("Kafka"));
        builder.Services.AddSingleton<IMessageProducer, MessageProducer>();
        builder.Services.AddSingleton(collector);
        // The hosted service resolves the collecting handler for P, and the handler gets the
        // collector registered above.
        builder.Services.AddHostedService<KafkaHostedService<KafkaCollectingHandler<P>, P>>();
        return builder.Build();
    }

    /// <summary>
    /// Runs KafkaHostedService in a host, publishes the message through MessageProducer on the expected topic
    /// and returns what the handler was given under the published key.
    /// </summary>
    private static async Task<P> RoundTrip<P>(P message, string topic) where P : IConsumer
    {
        var collector = new KafkaCollector();
        using var host = BuildHost<P>(collector);
        await host.StartAsync();
        try
        {
            var result = await host.Services.GetRequiredService<IMessageProducer>().Publish(message);
            Assert.Equal(Prefix + topic, result.Topic);
            var key = Guid.Parse(result.Message.Key);
            // Polls every 200 ms, up to 600 times (about two minutes), until a message with the
            // published key arrives.
            for (var i = 0; i < 600 && !collector.Received.Any(r => r.Key == key); i++)
            {
                await Task.Delay(200);
            }
            // Exactly one received entry may carry the key, and its payload must be of type P.
            return Assert.IsType<P>(Assert.Single(collector.Received, r => r.Key == key).Payload);
        }
        finally
        {
            // The host is stopped in finally, so a failed assertion still shuts the consumer down.
            await host.StopAsync();
        }
    }
}
