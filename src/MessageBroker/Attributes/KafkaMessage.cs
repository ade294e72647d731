/*
 * Attribute that overrides the topic suffix MessageProducer derives for a message type.
 */
using System;

namespace EvreTix.Core.Common.MessageBroker.Attributes
{
    public class KafkaMessage : Attribute
    {
        public string Topic { get; set; }
    }
}
