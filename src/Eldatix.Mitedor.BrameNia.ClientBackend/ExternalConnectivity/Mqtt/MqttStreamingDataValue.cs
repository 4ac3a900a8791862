using ProtoBuf;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Mqtt;

/// <summary>
/// A data point sent via MQTT when the streaming data is published in protobuf format.
/// </summary>
[ProtoContract, CompatibilityLevel(CompatibilityLevel.Level300)]
public class MqttStreamingDataValue
{
    /// <summary>
    /// Gets or sets the measured value.
    /// </summary>
    /// <value>
    /// The value of the source's value.
    /// </value>
    [ProtoMember(1)]
    public double Value { get; set; }

    /// <summary>
    /// Gets or sets the time when the value was recorded, relative to the sensor.
    /// </summary>
    /// <value>
    /// The sensor-relative time.
    /// </value>
    [ProtoMember(2)]
    public TimeSpan SensorRelativeTime { get; set; }

    /// <summary>
    /// Gets or sets the time point that was recorded at the publisher side.
    /// This is the wall clock of the PC that publishes the value.
    /// </summary>
    /// <remarks>
    /// The value is not synchronized with the MQTT broker.
    /// Thus this information is unreliable if the PC's clock is off.
    /// </remarks>
    [ProtoMember(3)]
    public DateTime PcTimePublished { get; set; }
}
