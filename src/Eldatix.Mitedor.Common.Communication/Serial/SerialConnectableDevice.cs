/*
 * Wraps a serial port as a connectable device whose input and output streams are both the base
 * stream of the opened port. The constructor derives the device id from the port name; on Windows
 * it searches the registry so that the id can be the container ID of the USB hardware behind the
 * port. Connecting creates and opens a new port with the current Handshake. Disconnecting clears
 * both streams and disposes the port, so the streams are set only between a connect and the next
 * disconnect.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace Eldatix.Mitedor.Common.Communication.Serial
{
    /// <summary>
    /// A device on a serial port (e.g. a USB serial dongle), connected through <see cref="SerialPort"/>.
    /// </summary>
    public class SerialConnectableDevice : ConnectableDevice, IStreamConnectableDevice
    {
        /// <summary>
        /// Registry enumerator keys, searched in this order; the first instance whose PortName
        /// matches and that has a ContainerID wins.
        /// </summary>
        private static readonly string[] UsbEnumerators = { "USB", "FTDIBUS" };

        private SerialPort serialPort;

        public SerialConnectableDevice(string serialPortName)
        {
            SerialPortName = serialPortName;
            Id = CreateId(serialPortName);
            // True when CreateId returned a container ID different from the port name, for example
            // a GUID string for "COM3".
            IsUsingExtendedId = Id != serialPortName;
            Name = serialPortName;
        }

        public override ConnectableDeviceInterfaceType DeviceInterfaceType => ConnectableDeviceInterfaceType.SerialPort;

        public string SerialPortName { get; }

        /// <summary>
        /// Gets a value indicating whether <see cref="ConnectableDevice.Id"/> is the container ID of the USB device
        /// behind the port (Windows) rather than the port name.
        /// </summary>
        public bool IsUsingExtendedId { get; }

        public Handshake Handshake { get; set; }

        public Stream InputStream { get; private set; }

        public Stream OutputStream { get; private set; }

        /// <summary>
        /// Creates the device id of a serial port: the container ID of its USB device where Windows knows one, else the port name.
        /// </summary>
        public static string CreateId(string serialPortName)
        {
            if (OperatingSystem.IsWindows())
            {
                foreach (var enumerator in UsbEnumerators)
                {
                    // A missing enumerator or device key yields null and is treated as having no
                    // subkeys, so the search just moves on. The path searched is
                    // Enum\<enumerator>\<device>\<instance>\Device Parameters\PortName.
                    using var enumeratorKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\" + enumerator);
                    foreach (var deviceKeyName in enumeratorKey?.GetSubKeyNames() ?? Array.Empty<string>())
                    {
                        using var deviceKey = enumeratorKey.OpenSubKey(deviceKeyName);
                        foreach (var instanceKeyName in deviceKey?.GetSubKeyNames() ?? Array.Empty<string>())
                        {
                            using var instanceKey = deviceKey.OpenSubKey(instanceKeyName);
                            using var parameters = instanceKey?.OpenSubKey("Device Parameters");
                            // The match is an exact, case-sensitive string comparison. An instance
                            // whose PortName matches but has no ContainerID string is skipped, and
                            // the search continues.
                            if (parameters?.GetValue("PortName") as string == serialPortName
                                && instanceKey.GetValue("ContainerID") is string containerId)
                            {
                                return containerId;
                            }
                        }
                    }
                }
            }

            // Reached on non-Windows systems and whenever no instance matched.
            return serialPortName;
        }

        protected override Task<ConnectionState> ConnectImplementationAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Handshake is read only here, so changing it takes effect on the next connect.
            serialPort = new SerialPort(SerialPortName) { Handshake = Handshake };
            serialPort.Open();
            // Both properties hold the same stream object, so reads and writes go through one port
            // stream.
            InputStream = serialPort.BaseStream;
            OutputStream = serialPort.BaseStream;

            return Task.FromResult(ConnectionState.Connected);
        }

        protected override Task DisconnectImplementationAsync()
        {
            // The streams are cleared before the port is disposed; the port's base stream is
            // unusable after disposal anyway.
            InputStream = null;
            OutputStream = null;
            serialPort?.Dispose();
            serialPort = null;

            return Task.CompletedTask;
        }

        protected override void UpdateImplementation(ConnectableDevice connectableDevice)
        {
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                serialPort?.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}
