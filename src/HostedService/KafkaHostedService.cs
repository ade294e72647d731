/*
 * Runs a Kafka consumer as a hosted service that turns each message into a call on a newly built
 * instance of H. StartAsync builds the consumer, subscribes to one topic named from the project,
 * the "Env" setting and P, and starts a one-shot timer. The timer's Elapsed handler runs
 * ReadMessage's endless loop on a pool thread while holding the _reading lock. StopAsync cancels
 * the shared token so that loop ends, then takes the same lock to close the consumer.
 */
using System.Timers;
using EvreTix.Core.Common;
using EvreTix.Core.Common.HashHelper;
using EvreTix.Core.Common.Interface;
using EvreTix.Core.Common.MessageBroker.Attributes;
using EvreTix.Core.Common.Options;
using Confluent.Kafka;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;

namespace EvreTix.Core.Common.HostedService
{
    public class KafkaHostedService<H,P> : IHostedService where H : IConsumerHandler<P> where P : IConsumer
    {
        private readonly IServiceProvider _provider;
        private readonly ILogger<KafkaHostedService<H,P>> _logger;
        private readonly KafkaOptions _options;
        private readonly IConfiguration _configuration;
        /// <summary>
        /// Built in StartAsync; ReadMessage uses it and StopAsync closes and clears it while
        /// holding _reading.
        /// </summary>
        private IConsumer<string, string> consumer;
        private readonly System.Timers.Timer _timer;
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        private readonly object _reading = new object();

        public KafkaHostedService(ILogger<KafkaHostedService<H, P>> logger,
        IServiceProvider provider, IOptions<KafkaOptions> options, IConfiguration configuration)
        {
            _configuration = configuration;
            _provider = provider ?? throw new ArgumentNullException(nameof(provider));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _options = options.Value;
            // AutoReset false makes Elapsed fire once, which is enough because ReadMessage only
            // returns when cancelled.
            _timer = new System.Timers.Timer() { Enabled = true, AutoReset = false };
            _timer.Elapsed += (sender, e) => { lock (_reading) { ReadMessage(sender, e); } };
        }

        /// <summary>
        /// Handles one message per pass: it blocks on Consume, deserializes the value into P,
        /// builds a new H and calls ProcessMessage with the key parsed as a Guid.
        /// </summary>
        private void ReadMessage(object? sender, ElapsedEventArgs e)
        {
            // Consume throws OperationCanceledException once StopAsync cancels, which ends the loop.
            while (true)
            {
                try
                {
                    Console.WriteLine($"Kafka > {typeof(H)} > Reading new message from topic.");

                    // Offsets are stored automatically as each message is returned here, before
                    // its handler runs, and committed every Interval milliseconds, so a message
                    // whose handler throws still counts as consumed.
                    var consumerResult = consumer.Consume(_cts.Token);

                    // An end-of-partition event carries no message, so the loop goes straight back
                    // to Consume.
                    if (consumerResult.IsPartitionEOF)
                    {
                        Console.WriteLine(
                            $"Reached end of topic {consumerResult.Topic}, partition {consumerResult.Partition}, offset {consumerResult.Offset}.");

                        continue;
                    }

                    var payload = JsonConvert.DeserializeObject<P>(consumerResult.Message.Value);

                    // Picks the public constructor with the most parameters and ignores
                    // parameterless ones, so for constructors of 0, 1 and 3 parameters the
                    // 3-parameter one wins; ties go to whichever GetConstructors lists first.
                    var validConstructors = (from constructor in typeof(H).GetConstructors()
                                             where constructor.GetParameters().Length > 0
                                             orderby constructor.GetParameters().Length descending
                                             select constructor);

                    var selectedConstructor = validConstructors.FirstOrDefault();

                    if (selectedConstructor != null)
                    {
                        var dependencies = new List<object>();

                        foreach (var param in selectedConstructor.GetParameters())
                        {
                            // Each parameter is resolved from _provider by its type, and an
                            // unregistered type is passed as null. If no constructor takes
                            // parameters, the parameterless one is used, and a fresh H is built
                            // for every message.
                            dependencies.Add(_provider.GetService(param.ParameterType));
                        }

                        ((H)Activator.CreateInstance(typeof(H), dependencies.ToArray())).ProcessMessage(new Guid(consumerResult.Message.Key), payload);
                    }
                    else
                    {
                        ((H)Activator.CreateInstance(typeof(H))).ProcessMessage(new Guid(consumerResult.Message.Key), payload);
                    }
                    
                }
                catch (ConsumeException ex)
                {
                    // A consume error ends only this pass; the loop calls Consume again.
                    Console.WriteLine("Consume error: " + ex.Error.Reason);
                    _logger.LogError("Kafka > {HANDLERNAME} > Consume Error > {TOPIC} > {REASON}", typeof(H), _options.ProjectName, ex.Error.Reason);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // A message whose key or JSON can't be read, or whose handler throws, is logged
                    // and skipped, and the loop reads on.
                    _logger.LogError(ex, "Kafka > {HANDLERNAME} > Message Error > {TOPIC} > {REASON}", typeof(H), _options.ProjectName, ex.Message);
                }
            }
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            var env = _configuration.GetValue<string>("Env");
            var attributes = typeof(P).GetCustomAttributes(typeof(KafkaMessage), false);

            // With Earliest, a group that has no committed offset starts from the oldest retained
            // message; SASL PLAIN credentials and the security protocol come from options.
            var config = new ConsumerConfig
            {
                BootstrapServers = $"{_options.Server}:{_options.Port}",
                GroupId = _options.GroupId,
                AutoOffsetReset = AutoOffsetReset.Earliest,
                AutoCommitIntervalMs = _options.Interval,
                EnableAutoOffsetStore = true,
                AllowAutoCreateTopics = true,
                Debug = "consumer,cgrp,topic,fetch",
                SecurityProtocol = _options.SecurityProtocol.ToEnum<SecurityProtocol>(),
                SaslMechanism = SaslMechanism.Plain,
                SaslUsername= _options.SalsUsername,
                SaslPassword = _options.SalsPassword
            };
            List<string> topics= new List<string>();

            // With no KafkaMessage declared on P itself, the full type name with dots turned to
            // dashes is used: project "shop", Env "dev" and P "A.B.OrderPlaced" give
            // "shop-dev-A-B-OrderPlaced". With the attribute, its Topic replaces the type name,
            // giving e.g. "shop-dev-orders".
            if (attributes == null || attributes.Length == 0)
            {
                topics.Add($"{_options.ProjectName}-{env}-{typeof(P).FullName.Replace(".", "-")}");
            }
            else
            {
                topics.Add($"{_options.ProjectName}-{env}-{((KafkaMessage)attributes[0]).Topic}");
            }

            // These handlers only report: errors go to the console and the logger, assignments to
            // the console, and revocations to both.
            consumer = new ConsumerBuilder<string, string>(config)
                .SetErrorHandler((_, e) => {
                    Console.WriteLine("Error: " + e.Reason);
                    _logger.LogError("Kafka > {HANDLERNAME} > {TOPIC} > {REASON}", typeof(P), _options.ProjectName, e.Reason);
                })
                .SetPartitionsAssignedHandler((c, topicPartitions) => {
                    Console.WriteLine("Assigned partitions: " + string.Join(", ", topicPartitions));
                })
                .SetPartitionsRevokedHandler((c, partitions) =>
                {
                    Console.WriteLine("Revoked partitions: " + string.Join(", ", partitions));
                    _logger.LogWarning("Kafka > {HANDLERNAME} > {Partitions}", typeof(P), string.Join(", ", partitions));
                })
                .Build();

            consumer.Subscribe(topics);

            _timer.Start();

            return Task.CompletedTask;
        }
        /// <inheritdoc />
        public Task StopAsync(CancellationToken cancellationToken)
        {
            _timer?.Stop();

            Console.WriteLine("Closing consumer.");
            _logger.LogWarning("Kafka > {HANDLERNAME} > {REASON}", typeof(P), "Closing consumer");
            // Cancel must come before the lock, because the read loop holds _reading while it is
            // blocked in Consume, so taking the lock first would wait forever.
            _cts.Cancel();
            lock (_reading)
            {
                // The host may stop twice; Close disposes the consumer, so it runs once.
                consumer?.Close();
                consumer = null;
            }
            return Task.CompletedTask;
        }
    }
}
