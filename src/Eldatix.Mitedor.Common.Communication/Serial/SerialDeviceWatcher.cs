/*
 * Tracks serial ports as connectable devices in _connectableDevicesAvailable, a map inherited from
 * DeviceWatcher. Start records the scan start time and adds a device for each port name. Each
 * periodic check adds devices for new ports and removes serial devices whose port has disappeared.
 * Unless the watcher runs continuously, that check also calls Stop once ScanDuration has passed
 * since the last start. Devices are keyed by SerialConnectableDevice.CreateId of the port name, so
 * a port already in the map is not added again.
 */
using System;
using System.IO.Ports;
using System.Linq;
using Eldatix.Mitedor.Common.Logging;

namespace Eldatix.Mitedor.Common.Communication.Serial
{
    public class SerialDeviceWatcher : DeviceWatcher
    {
        /// <summary>
        /// How long should the scan during start run if IsRunningContinuously is set to false
        /// </summary>
        public TimeSpan ScanDuration { get; set; } = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Set on each start; while it is still null, the periodic check never stops the watcher.
        /// </summary>
        private DateTime? lastScanStartTime;

        /// <summary>
        /// Starts a new serial device watcher
        /// </summary>
        /// <param name="isRunningContinuously">Defines if the watcher should stop after <see cref="ScanDuration">ScanDuration</see> has elapsed or not</param>
        public SerialDeviceWatcher(bool isRunningContinuously = false) : base(isRunningContinuously)
        {
        }

        protected override void StartImplemented()
        {
            // Set before the first scan, so the time a slow port query takes counts toward
            // ScanDuration.
            lastScanStartTime = DateTime.UtcNow;
            UpdateFromSerialPortList();
        }

        protected override void StopImplemented()
        {
            if (Log.CheckLogLevel(LogLevel.Information))
            {
                Log.Write(LogLevel.Information, "StopWatcher(Serial)");
            }
        }

        protected override void PeriodicCheckImplemented()
        {
            UpdateFromSerialPortList();
            RemoveBasedOnSerialPortList();

            // Example: with the default 30 s and a start at t=0, the first periodic check at or
            // after t=30 s calls Stop. Ports are still added and removed in that last check,
            // because the update runs before the time test.
            if (!IsRunningContinuously && lastScanStartTime.HasValue)
            {
                // UTC keeps the elapsed time free of local time-zone and daylight-saving shifts.
                var currentTime = DateTime.UtcNow;
                var timeElapsedFromLastScanStarted = currentTime - lastScanStartTime.Value;

                if (timeElapsedFromLastScanStarted >= ScanDuration)
                {
                    if (Log.CheckLogLevel(LogLevel.Information))
                    {
                        Log.Write(LogLevel.Information,
                            "Scan duration elapsed - stopping SerialDeviceWatcher.");
                    }

                    Stop();
                }
            }
        }

        private void UpdateFromSerialPortList()
        {
            if (Log.CheckLogLevel(LogLevel.Trace))
            {
                Log.Write(LogLevel.Trace, "Update from serial port list");
            }
            // The port list is read again on every call; a name that repeats in it is skipped,
            // because its id is already in the map.
            var serialPortNames = SerialPort.GetPortNames();

            foreach (var serialPortName in serialPortNames)
            {
                var device = GetDeviceFromId(SerialConnectableDevice.CreateId(serialPortName));
                if (device == null)
                {
                    var newDevice = new SerialConnectableDevice(serialPortName);
                    // If the id is already present, TryAdd returns false and nothing is logged.
                    if (_connectableDevicesAvailable.TryAdd(newDevice.Id, newDevice))
                    {
                        if (Log.CheckLogLevel(LogLevel.Information))
                        {
                            Log.Write(LogLevel.Information, "Added {0} from port {1} ({2})",
                                nameof(SerialConnectableDevice), serialPortName, newDevice.Name);
                        }
                    }
                }
            }
        }
        private void RemoveBasedOnSerialPortList()
        {
            if (Log.CheckLogLevel(LogLevel.Trace))
            {
                Log.Write(LogLevel.Trace, "Remove based on serial port list");
            }
            // Read again rather than reused from the update, so a port that disappeared between
            // the two calls is removed in this pass.
            var serialPortNames = SerialPort.GetPortNames();

            // Only SerialConnectableDevice entries are candidates; other device types in the map
            // are never removed here. Port names must match exactly.
            foreach (var deviceId in _connectableDevicesAvailable.Values
                .Where(c => c is SerialConnectableDevice
                    && !serialPortNames.Contains(((SerialConnectableDevice) c).SerialPortName))
                .Select(c => c.Id))
            {
                // If the entry is already gone, TryRemove returns false and nothing is logged.
                if (_connectableDevicesAvailable.TryRemove(deviceId, out var removedDevice))
                {
                    if (Log.CheckLogLevel(LogLevel.Information))
                    {
                        Log.Write(LogLevel.Information, "Removed {0} with id {1} ({2})",
                            nameof(SerialConnectableDevice), removedDevice.Id, removedDevice.Name);
                    }
                }
            }
        }
    }
}
