using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Configuration;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Mqtt;

/// <summary>
/// Settings for connecting and publishing to an MQTT broker.
/// </summary>
public class MqttClientSettings
{
    /// <summary>
    /// Gets or sets the target base address of the MQTT broker.
    /// </summary>
    /// <value>
    /// The target's base address that the MQTT client connects to.
    /// </value>
    public string BaseAddress { get; set; }

    /// <summary>
    /// Gets or sets the target port of the MQTT broker. If this value is <c>null</c> TCP port used will be 1883 or 8883 if encrypted transport is used.
    /// </summary>
    /// <value>
    /// The target port.
    /// </value>
    public int? Port { get; set; }

    /// <summary>
    /// Gets or sets the username used to connect to MQTT broker.
    /// </summary>
    /// <value>
    /// The username.
    /// </value>
    public string Username { get; set; }

    /// <summary>
    /// Gets or sets the password to connect to MQTT broker.
    /// </summary>
    /// <value>
    /// The password.
    /// </value>
    [Secret]
    public string Password { get; set; }

    /// <summary>
    /// Gets or sets the base topic for the MQTT publisher. Devices send data along with their own serial numbers or UUIDs so that 
    /// their data can be fetched from the MQTT broker.
    ///
    /// For example if the base topic is specified as `eldatix/id/tools/running-signals/{deviceId}`, this adapter publishes the streaming data as:
    /// `eldatix/id/tools/running-signals/d7ce60d8-2ee8-46ec-978b-ddcf619c6eab` where the d7ce60d8-2ee8-46ec-978b-ddcf619c6eab is the UUID of
    /// a device.
    /// </summary>
    /// <value>
    /// The base topic for the MQTT client.
    /// </value>
    public string BaseTopic { get; set; }

    /// <summary>
    /// Gets or sets the streaming data message format.
    /// </summary>
    /// <value>
    /// The streaming data message format. This defaults to JSON.
    /// </value>
    public MqttStreamingDataFormat? StreamingDataFormat { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the Manufacturing Integration Interface (MII) Service should include serial number or UUID in the MQTT topic.  
    /// </summary>
    /// <value>
    ///   <c>true</c> if serial number or UUID is included in the MQTT topic, otherwise <c>false</c>.
    /// </value>
    public bool? IsSerialNumberIncludedInTopic { get; set; }

    public string HfSubject { get; set; }
    public string LfSubject { get; set; }

    public ReceiveDataStreamConfiguration ReceiveDataStreamConfig { get; set; }
    public Dictionary<int, MachineChannelConfiguration> MachineChannels { get; set; }
}
