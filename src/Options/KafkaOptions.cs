/*
 * Kafka settings read by MessageProducer: Server and Port form "host:port", ProjectName prefixes
 * topics, and SecurityProtocol is converted to Confluent's enum.
 */
namespace EvreTix.Core.Common.Options
{
    public class KafkaOptions
    {
        public string Server { get; set; }
        public int Port { get; set; }
        public string ProjectName { get; set; }
        public int Interval { get; set; } = 5000; // default 5 second
        public string GroupId { get; set; }
        public string SecurityProtocol { get; set; }
        /// <summary>
        /// MessageProducer passes these to SaslUsername and SaslPassword.
        /// </summary>
        public string SalsUsername { get; set; }
        public string SalsPassword { get; set; }
    }
}
