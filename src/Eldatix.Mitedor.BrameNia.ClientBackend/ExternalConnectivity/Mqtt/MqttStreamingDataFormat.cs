/*
 * Payload encodings for streamed MQTT values: a bare number, or JSON or Protobuf that also carries
 * a timestamp.
 */
using System.Text.Json;
using System.Threading.Channels;
using MQTTnet;
using MQTTnet.Protocol;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Abstractions;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Mqtt;

public enum MqttStreamingDataFormat
{
    NumberOnly,
    JsonWithTimestamp,
    ProtobufWithTimestamp
}
