using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Eldatix.Mitedor.BrameNia.ClientBackend.Status;
using Eldatix.Mitedor.BrameNia.Tooling;
using Eldatix.Mitedor.BrameNia.Tooling.DataModel;
using Eldatix.Mitedor.Common;
using Eldatix.Mitedor.Common.Communication;

namespace Eldatix.Mitedor.BrameNia.ClientBackend
{
    /// <summary>
    /// A representation of a connected tool, with information on its features.
    /// </summary>
    public interface IToolRepresentation
    {
        /// <summary>
        /// Gets the type of the connected tool.
        /// </summary>
        Type ToolType { get; }

        /// <summary>
        /// Gets the type of the information of the connected tool.
        /// </summary>
        Type ToolInformationType { get; }

        /// <summary>
        /// Gets information about the connected tool.
        /// </summary>
        ToolInformation Information { get; }

        /// <summary>
        /// Gets a reference to the connected tool.
        /// </summary>
        internal Tool ConnectedTool { get; }

        /// <summary>
        /// Gets the features that the connected tool supports.
        /// </summary>
        List<AppFeature> Features { get; }

        /// <summary>
        /// Gets the name of the connected tool.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Gets the technical name of the device, usually containing PSN or LSN.
        /// </summary>
        string DeviceName { get; }

        /// <summary>
        /// An event indicating that the <see cref="Name"/> has changed.
        /// </summary>
        event EventHandler<ValueChangedEventArgs<string>>? NameChanged;

        /// <summary>
        /// The state of the tool representation.
        /// </summary>
        ToolRepresentationState State { get; }

        /// <summary>
        /// Indicates that the tool representation has changed to a new state.
        /// </summary>
        event EventHandler<ValueChangedEventArgs<ToolRepresentationState>>? StateChanged;

        /// <summary>
        /// The fine grained state of the tool representation.
        /// </summary>
        ToolState ToolState { get; }

        /// <summary>
        /// Indicates if this representation is a new tool (not persisted).
        /// </summary>
        bool IsNew { get; }

        /// <summary>
        /// Connects to the represented tool.
        /// </summary>
        /// <returns>
        /// The state of the tool representation after the connection attempt.
        /// </returns>
        Task<ToolRepresentationState> ConnectAsync();

        /// <summary>
        /// Disconnects the represented tool.
        /// </summary>
        Task DisconnectAsync();

        /// <summary>
        /// Cancels connect request.
        /// </summary>
        void CancelConnect();

        /// <summary>
        ///  Gets a value indicating whether the tool representation is paired or not, or null if it is not applicable.
        /// </summary>
        bool? IsPaired { get; }

        /// <summary>
        /// Un-pairs the represented tool.
        /// </summary>
        Task UnpairAsync();

        /// <summary>
        /// Gets the collection of active statuses.
        /// </summary>
        ReadOnlyObservableCollection<StatusItem> ActiveStatuses { get; }

        /// <summary>
        /// Instruct the device to record data to the buffer and upload it to the cloud.
        /// </summary>
        /// <param name="dataModel">
        /// The <see cref="BrameNiaDataModel"/> to be filled with data from the device.
        /// </param>
        Task PostRecordingJobAsync(BrameNiaDataModel dataModel);

        /// <summary>
        /// Gets the length of data buffering that is expected to start prior to an event that triggers a recording.
        /// </summary>
        /// <returns>
        /// The length in milliseconds for which data is buffered continuously before a recording event.
        /// </returns>
        TimeSpan PreRecordingBufferLength { get; }

        /// <summary>
        /// Gets the current length of the buffer of recorded data in the device in milliseconds.
        /// </summary>
        /// <returns>
        /// The current length of the buffer of recorded data in the device in milliseconds.
        /// </returns>
        TimeSpan GetCurrentRecordingBufferLength();

        /// <summary>
        /// Gets the device connection type.
        /// </summary>
        ConnectableDeviceInterfaceType DeviceInterfaceType { get; }

        /// <summary>
        /// Gets the icon associated with represented tool.
        /// </summary>
        string Icon { get; }

        /// <summary>
        /// Gets the id of the CNC the tool is currently mounted in.
        /// </summary>
        int? ActiveCncId { get; internal set; }

        /// <summary>
        /// Gets the channel of the CNC the tool is currently mounted in.
        /// </summary>
        int? ActiveCncChannel { get; internal set; }

        /// <summary>
        /// Gets or sets a value indicating whether to skip the firmware check before function use.
        /// </summary>
        /// <remarks>
        /// This is read-only on a non-development build.
        /// </remarks>
        bool IsSkipFirmwareCheck { get; set; }

        /// <summary>
        /// Gets the signal strength (dBm), or null if it is not supported by the device.
        /// </summary>
        double? SignalStrength { get; }

        /// <summary>
        /// Gets the icon associated with a connectable device.
        /// </summary>
        /// <param name="device">The connectable device.</param>
        /// <returns>The icon.</returns>
        public static string GetIcon(ConnectableDevice? device)
        {
            if (device == null)
            {
                return "device_unknown";
            }

            var icon = device.DeviceInterfaceType switch
            {
                ConnectableDeviceInterfaceType.Error => "error",
                ConnectableDeviceInterfaceType.BluetoothLe => "bluetooth",
                ConnectableDeviceInterfaceType.Bluetooth => "bluetooth",
                ConnectableDeviceInterfaceType.Usb => "usb",
                ConnectableDeviceInterfaceType.Ethernet => "settings_ethernet",
                ConnectableDeviceInterfaceType.SerialPort => "bluetooth",
                ConnectableDeviceInterfaceType.Mqtt => "adb",
                _ => "device_unknown",
            };

            return icon;
        }
    }
}
