/*
 * Publishes any object as JSON to Kafka. Each call builds and disposes its own producer from
 * KafkaOptions. The topic is the project name and the "Env" configuration value, followed by
 * either the KafkaMessage attribute's Topic or the type's full name with dashes.
 */
using EvreTix.Core.Common.MessageBroker.Attributes;
using EvreTix.Core.Common.Options;
using Confluent.Kafka;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace EvreTix.Core.Common.MessageBroker.Producer
{
    public class MessageProducer : IMessageProducer
    {
        private readonly IConfiguration _configuration;
        private readonly KafkaOptions _options;


        public MessageProducer(IOptions<KafkaOptions> options, IConfiguration configuration)
        {
            _configuration = configuration;
            _options = options.Value;
        }

        public async Task<DeliveryResult<string, string>> Publish<P>(P param, CancellationToken cancellationToken = default)
        {
            // A new producer config is built on every Publish call, so changes to options take
            // effect per message rather than per instance.
            var config = new ProducerConfig
            {
                BootstrapServers = $"{_options.Server}:{_options.Port}",
                AllowAutoCreateTopics = true,
                MessageSendMaxRetries = 10,
                EnableIdempotence = true,
                Debug = "broker,topic,msg",
                SecurityProtocol = _options.SecurityProtocol.ToEnum<SecurityProtocol>(),
                SaslUsername = _options.SalsUsername,
                SaslPassword = _options.SalsPassword,

            };

            // Disposed once the delivery result is back.
            using IProducer<string, string> producer =
                   new ProducerBuilder<string, string>(config).Build();

            var env = _configuration.GetValue<string>("Env");


            // Only attributes declared directly on P count (inherit is false), and only the first
            // one is used.
            var attributes = (KafkaMessage[])typeof(P).GetCustomAttributes(typeof(KafkaMessage), false);
            // Default topic example: ProjectName "shop", Env "dev", P = Orders.Created gives
            // "shop-dev-Orders-Created"; a KafkaMessage Topic of "created" turns it into
            // "shop-dev-created".
            var topic = $"{_options.ProjectName}-{env}-{typeof(P).FullName.Replace(".", "-")}";
            if(attributes != null && attributes.Length > 0)
            {
                topic = $"{_options.ProjectName}-{env}-{attributes[0].Topic}";
            }

            // A fresh GUID key per message, so successive messages of the same type get unrelated
            // keys.
            var message = new Message<string, string>
            {
                Key = Guid.NewGuid().ToString(),
                Value = JsonConvert.SerializeObject(param)
            };
            return await producer.ProduceAsync(topic, message, cancellationToken);
        }
    }
}
