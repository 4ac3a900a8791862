using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Eldatix.Mitedor.Common.Extensions;
using Eldatix.Mitedor.Common.Logging;
using Eldatix.Mitedor.Common.Processing;
using Eldatix.Mitedor.Common.Processing.Arithmetic;
using Eldatix.Mitedor.BrameNia.Electronics.CustomResponses;
using Eldatix.Mitedor.BrameNia.Electronics.Firmware;
using Eldatix.Mitedor.BrameNia.Electronics.Sensors;
using Eldatix.Mitedor.BrameNia.Protocols.Mivelin;
using System;
using System.Collections.Generic;
using NuGet.Versioning;
using Box3Command = Eldatix.Mitedor.BrameNia.Electronics.Zelda.ZeldaCommand;
using Box3Notification = Eldatix.Mitedor.BrameNia.Electronics.Zelda.ZeldaNotification;

namespace Eldatix.Mitedor.BrameNia.Electronics.Box3
{
    public class Box3Sensor : SensorModuleType<Box3RawData, Box3StartStreamParameters>,
        IFirmwareUpdateIap, IBatterySource, IPowerSupplySource, ISensorSource, ITemperatureSource, IParentNode, IBufferSampling
    {
        public static IReadOnlyDictionary<string, string> CompatibleDevicesDictionary { get; } = new ReadOnlyDictionary<string, string>(new Dictionary<string, string>
        {
            { "157424", "Box3" },
            { "3", "Box3Old" }
        });

        public override IReadOnlyDictionary<string, string> CompatibleDevices => CompatibleDevicesDictionary;

        private LG18650 _batteryCell = new LG18650(2.600);

        #region ISensorSource

        #region Voltage
        private DataSource<double> _voltageRawDataSource;

        public ISingleDataSource<double> VoltageRaw => _voltageRawDataSource ??= new DataSource<double>();
        
        private MultiplyConstant _voltage;

        /// <summary>
        /// Voltage (V)
        /// </summary>
        public ISingleDataSource<double> Voltage => _voltage ??= new MultiplyConstant(VoltageRaw, 4.88 / 1000);
        
        #endregion
        #region Current
        private DataSource<double> _currentRawDataSource;

        public ISingleDataSource<double> CurrentRaw => _currentRawDataSource ??= new DataSource<double>();
        
        private MultiplyConstant _current;

        /// <summary>
        /// Current (A)
        /// </summary>
        public ISingleDataSource<double> Current => _current ??= new MultiplyConstant(CurrentRaw, .625 / 1000);
        
        #endregion
        #region EstimatedCharge

        private DataSource<double> _estimatedChargeRemainingRawDataSource;
        public ISingleDataSource<double> EstimatedChargeRemainingRaw => _estimatedChargeRemainingRawDataSource ??= new DataSource<double>();
        
        private MultiplyConstant _estimatedChargeRemaining;

        /// <summary>
        /// Estimated charge remaining (percent, 0-100) (%)
        /// </summary>
        public ISingleDataSource<double> EstimatedChargeRemaining => _estimatedChargeRemaining ??= new MultiplyConstant(EstimatedChargeRemainingRaw, 0.9);
        
        #endregion
        #region Temperature
        private DataSource<double> _temperatureRawDataSource;
        public ISingleDataSource<double> TemperatureRaw => _temperatureRawDataSource ??= new DataSource<double>();

        
        private MultiplyConstant _temperatureDataSource;

        /// <summary>
        /// Temperature (deg C)
        /// </summary>
        public ISingleDataSource<double> Temperature => _temperatureDataSource ??= new MultiplyConstant(TemperatureRaw, 1d / 8);
        
        #endregion

        #endregion

        #region Battery and sensor info

        private Battery _batteryInformation;
        public Battery BatteryInformation => _batteryInformation ??= new Battery(_batteryCell, Voltage, Current, EstimatedChargeRemaining);

        #endregion

        #region IBufferSampling

        double IBufferSampling.SampleRate => 1000d / StartStreamParameters.SamplePeriodMilliseconds;

        int IBufferSampling.BufferSize => StartStreamParameters.BufferSize;

        #endregion

        #region IFirmwareUpdateIap

        int IFirmwareUpdateIap.PacketSize => 1024;

        #endregion

        #region IBatterySource

        ISingleDataSource<double> IBatterySource.AccumulatedChargeUsed => BatteryInformation.AccumulatedChargeUsed;

        ISingleDataSource<double> IBatterySource.Percentage => BatteryInformation.PercentageRemaining;

        ISingleDataSource<bool> IBatterySource.Charging => BatteryInformation.ConnectedToExternalPowerSource;

        ISingleDataSource<bool> IBatterySource.ExternalPowerConnected => BatteryInformation.ConnectedToExternalPowerSource;

        ISingleDataSource<TimeSpan> IBatterySource.TimeRemainingEmpty => BatteryInformation.TimeRemainingEmpty;

        ISingleDataSource<bool> IBatterySource.BatteryConnected => new Constant<bool>(true);

        #endregion

        #region IPowerSupplySource

        bool IPowerSupplySource.IsPollable => false;

        #endregion

        #region ITemperatureSource

        IReadOnlyCollection<TemperatureSensorSource> ITemperatureSource.Sources => temperatureSensorSources;

        IEnumerable<ISensorSourceWithDescription> ITemperatureSource.GetAllSources()
        {
            return temperatureSensorSources;
        }

        #endregion

        private readonly List<TemperatureSensorSource> temperatureSensorSources = new List<TemperatureSensorSource>();

        public override Box3StartStreamParameters StartStreamParameters { get; set; } = new Box3StartStreamParameters();

        private readonly DataSource<KeyValuePair<ushort, long>[]> ClockPeripheralsSource = new DataSource<KeyValuePair<ushort, long>[]>();

        public ISingleDataSource<KeyValuePair<ushort, long>[]> ClockPeripherals => ClockPeripheralsSource;

        public Box3Sensor(ISensorModule baseSensorModule) : base(baseSensorModule)
        {
            
            temperatureSensorSources.Add(new TemperatureSensorSource(Temperature, TemperatureSensorPosition.Battery));
            
            SetUpForStreaming();
        }

        public override void HandleSpecificCommandResponse(Packet packet, byte command, BinaryReader binaryReader)
        {
            int error = 0;
                        
            switch (command)
            {
                #region Commands
                case (byte)Box3Command.GetCurrentDateTime:
                    {
                        int second = (int)binaryReader.ReadUInt32();
                        int minute = (int)binaryReader.ReadUInt32();
                        int hour = (int)binaryReader.ReadUInt32();
                        int day = (int)binaryReader.ReadUInt32();
                        binaryReader.ReadUInt32(); // Day of week
                        binaryReader.ReadUInt32(); // Day of year
                        int month = (int)binaryReader.ReadUInt32();
                        int year = (int)binaryReader.ReadUInt32();
                        DateTime result = new DateTime(year, month, day, hour, minute, second, DateTimeKind.Utc);

                        ushort checkSum = binaryReader.ReadUInt16();
                        BaseSensorModule.HandleResponse(packet, checkSum, result, error);
                        break;
                    }
                case (byte)Box3Command.GetClockPeripherals:
                    {
                        Dictionary<ushort, long> receivedClocks = new Dictionary<ushort, long>();
                        if (packet.Data.Length == 5) // Message contains error code
                        {
                            error = binaryReader.ReadByte();
                        }
                        while (binaryReader.BaseStream.Length - binaryReader.BaseStream.Position > 2)
                        {
                            ushort address = binaryReader.ReadUInt16();
                            long time = TimeSpan.FromMilliseconds(binaryReader.ReadUInt32()).Ticks;
                            receivedClocks.Add(address, time);
                        }
                        ushort checkSum = binaryReader.ReadUInt16();

                        KeyValuePair<ushort, long>[] gotPeripheralClocks = receivedClocks.ToArray();
                        if (Log.CheckLogLevel(LogLevel.Debug))
                        {
                            Log.Write(LogLevel.Debug, "Got response from get clocks: {0}", gotPeripheralClocks.ItemsToString());
                        }
                        ushort[] connectedDevices = BaseSensorModule.BrameNiaClient.GetChildAddressesFromNetworkAddress(BaseSensorModule.NetworkAddress);
                        if (connectedDevices != null && gotPeripheralClocks.Length == (connectedDevices.Length + 1)) //  +1 Since the base sensor is also added to the source
                        {
                            ClockPeripheralsSource.AddData(gotPeripheralClocks, packet.ReceivedTime.ToBinary());
                        }
                        BaseSensorModule.HandleResponse(packet, checkSum, gotPeripheralClocks, error);
                        break;
                    }
                case (byte)Box3Command.GetUnderVoltageLevels:
                    {
                        ushort[] underVoltageLevels =
                        {
                            binaryReader.ReadUInt16(),
                            binaryReader.ReadUInt16()
                        };
                        ushort checkSum = binaryReader.ReadUInt16();
                        BaseSensorModule.HandleResponse(packet, checkSum, underVoltageLevels, error);
                        break;
                    }
                case (byte)Box3Command.GetLastVoltages:
                    {
                        List<ushort> lastVoltages = new List<ushort>();

                        while (binaryReader.BaseStream.Position < binaryReader.BaseStream.Length - 2)
                        {
                            lastVoltages.Add(binaryReader.ReadUInt16());
                        }

                        ushort checkSum = binaryReader.ReadUInt16();

                        if (BaseSensorModule.Information.FirmwareVersion.Version < LegacyFirmwareVersion)
                        {
                            BaseSensorModule.HandleFirstResponse(packet, lastVoltages.ToArray(), error);
                            return;
                        }
                        
                        BaseSensorModule.HandleResponse(packet, checkSum, lastVoltages.ToArray(), error);
                        break;
                    }
                case (byte)Box3Command.GetConnectedDevices:
                    {
                        List<ushort> addressList = new List<ushort>();

                        // Legacy devices uses byte address
                        if (BaseSensorModule.Information.FirmwareVersion.Version < LegacyFirmwareVersion)
                        {
                            while (binaryReader.BaseStream.Position < packet.Data.Length - 2)
                            {
                                addressList.Add(binaryReader.ReadByte());
                            }
                        }
                        else
                        {
                            while (binaryReader.BaseStream.Position < packet.Data.Length - 2)
                            {
                                addressList.Add(binaryReader.ReadUInt16());
                            }
                        }

                        ushort checkSum = binaryReader.ReadUInt16();
                        BaseSensorModule.HandleResponse(packet, checkSum, addressList.ToArray(), error);
                        break;
                    }
                case (byte)Box3Command.GetBluetoothDeviceName:
                    {
                        byte[] receivedBytes = binaryReader.ReadBytes(1500);
                        string deviceName = Encoding.UTF8.GetString(receivedBytes, 0, receivedBytes.Length - 2).TrimEnd('\0');
                        ushort checkSum = BitConverter.ToUInt16(receivedBytes, receivedBytes.Length - 2);
                        BaseSensorModule.HandleResponse(packet, checkSum, deviceName, error);
                        break;
                    }
                case (byte)Box3Command.GetAutomaticNameChange:
                    {
                        bool activated = binaryReader.ReadByte() != 0x00;
                        ushort checkSum = binaryReader.ReadUInt16();
                        BaseSensorModule.HandleResponse(packet, checkSum, activated, error);
                        break;
                    }
                case (byte)Box3Command.GetTemperature:
                    {
                        ushort temperature = binaryReader.ReadUInt16();
                        ushort checkSum = binaryReader.ReadUInt16();
                        BaseSensorModule.HandleResponse(packet, checkSum, temperature, error);
                        break;
                    }
                case (byte)Box3Command.SetCurrentDateTime:
                case (byte)Box3Command.SetPowerExternal33V:
                case (byte)Box3Command.SetPowerExternal5V:
                case (byte)Box3Command.SynchronizeClockPeripherals:
                case (byte)Box3Command.SetPowerSave:
                case (byte)Box3Command.SetUnderVoltageLevels:
                case (byte)Box3Command.SetBluetoothDeviceName:
                case (byte)Box3Command.SetPowerOff:
                case (byte)Box3Command.SetPowerSaveTimeout:
                case (byte)Box3Command.SetAutomaticNameChange:
                case (byte)Box3Command.AddDevice:
                    {
                        BaseSensorModule.HandleConfirmationResponse(packet, binaryReader);
                        break;
                    }
                case (byte)Box3Command.GetGuidFromPort:
                    {
                        error = binaryReader.ReadByte();

                        GuidFromPortResponse res = new GuidFromPortResponse { ResultErrorCode = (GuidFromPortErrorCode)error };
                        
                        switch (res.ResultErrorCode)
                        {
                            case GuidFromPortErrorCode.NoErrors:
                                byte[] guidResult = binaryReader.ReadBytes(16); 
                                Guid guidFromPort =  new Guid(guidResult);
                                
                                byte portStart = binaryReader.ReadByte();
                                
                                res.GuidResult = guidFromPort;
                                res.PortNumber = portStart;
                                break;
                            case GuidFromPortErrorCode.InvalidPortNumber:
                                break;
                            case GuidFromPortErrorCode.UnableToRetrieveGuid:
                                break;
                        }
                        
                        ushort checkSum = binaryReader.ReadUInt16();
                        
                        BaseSensorModule.HandleResponse(packet, checkSum, res, error);
                        break;
                    }
                case (byte)Box3Command.GetBluetoothNinaVersion:
                    {
                        byte[] ninaVersionBytes = binaryReader.ReadBytes(1500);
                        string ninaVersion = Encoding.UTF8.GetString(ninaVersionBytes, 0, ninaVersionBytes.Length - 2).TrimEnd('\0');
                        ushort checkSum = BitConverter.ToUInt16(ninaVersionBytes, ninaVersionBytes.Length - 2);
                        BaseSensorModule.HandleResponse(packet, checkSum, ninaVersion, error);
                        break;
                    }
                #endregion
                default:
                    HandleUnknownCommand(packet, command, binaryReader);
                    break;
            }
        }

        private DataSource<double>[] rawDataSources;

        public static readonly SemanticVersion LegacyFirmwareVersion = SemanticVersion.Parse("0.41.0");

        public override void SetUpForStreaming()
        {
            if (rawDataSources == null || rawDataSources.Length == 0)
            {
                rawDataSources = new[]
                {
                   (DataSource<double>)VoltageRaw,
                   (DataSource<double>)CurrentRaw,
                   (DataSource<double>)EstimatedChargeRemainingRaw,
                   (DataSource<double>)TemperatureRaw
               };
            }
            
            BaseSensorModule.IsStreamingLastPacketCheckTime = TimeSpan.FromMilliseconds((StartStreamParameters.SamplePeriodMilliseconds * 10));
        }

        public override void HandleStreaming(BinaryReader binaryReader, Packet packet)
        {
            TimeSpan timeStamp = TimeSpan.FromMilliseconds(binaryReader.ReadUInt32());

            ushort[][] channelValues = new ushort[rawDataSources.Length][];
            for (int i = 0; i < rawDataSources.Length; i++)
            {
                channelValues[i] = new ushort[StartStreamParameters.BufferSize];
                for (int j = 0; j < StartStreamParameters.BufferSize; j++)
                {
                    channelValues[i][j] = binaryReader.ReadUInt16();
                    rawDataSources[i].AddData(channelValues[i][j], timeStamp.Ticks);
                }
            }
            
            if (_rawDataSource.IsValueCreated) 
            {
                _rawDataSource.Value.AddData(new Box3RawData(timeStamp, channelValues[0], channelValues[1],
                    channelValues[2], channelValues[3]), timeStamp.Ticks);
            }
        }

        public override async void HandleSpecificNotification(Packet packet, ushort notificationId, BinaryReader binaryReader)
        {
            byte[] notificationBytes = binaryReader.ReadBytes(1500);
            string strInformation = Encoding.UTF8.GetString(notificationBytes, 0, notificationBytes.Length).TrimEnd('\0');
            
            switch (notificationId)
            {
                #region Notifications
                case (ushort)Box3Notification.DeviceDisconnected:
                    if (Log.CheckLogLevel(LogLevel.Debug)) Log.Write(LogLevel.Debug, "Device disconnected");
                    if (Log.CheckLogLevel(LogLevel.Information)) Log.Write(LogLevel.Information, strInformation);
                    break;
                case (ushort)Box3Notification.DeviceConnectionRestored:
                    if (Log.CheckLogLevel(LogLevel.Debug)) Log.Write(LogLevel.Debug, "Device reconnected");
                    if (Log.CheckLogLevel(LogLevel.Information)) Log.Write(LogLevel.Information, strInformation);
                    await BaseSensorModule.UpdateConnectedDevicesAsync();
                    break;
                case (ushort)Box3Notification.NewDeviceConnected:
                    if (Log.CheckLogLevel(LogLevel.Debug)) Log.Write(LogLevel.Debug, "New device connected");
                    if (Log.CheckLogLevel(LogLevel.Information)) Log.Write(LogLevel.Information, strInformation);
                    await BaseSensorModule.UpdateConnectedDevicesAsync();
                    break;
                #endregion
                default:
                    if (Log.CheckLogLevel(LogLevel.Information)) Log.Write(LogLevel.Information, $"Unknown notification ID: {notificationId}, {strInformation}");
                    break;
            }
            if (Log.CheckLogLevel(LogLevel.Trace))
            {
                Log.Write(LogLevel.Trace, notificationBytes.ToOutputString());
            }
        }

        #region Commands

        protected void SendCommand(Box3Command command, params byte[] data)
        {
            base.SendCommand((byte)command, data);
        }

        protected Task<ValueResponse<T>> SendRequestAsync<T>(Box3Command command,
            params byte[] data)
        {
            return SendRequestAsync<T>((byte)command, data);
        }

        protected Task<ValueResponse<T>> SendRequestAsync<T>(int timeoutMilliseconds, Box3Command command,
            params byte[] data)
        {
            return SendRequestAsync<T>(timeoutMilliseconds, (byte)command, data);
        }
        
        #endregion

        #region Public commands

        /// <summary>
        /// Sets current date time on the device
        /// </summary>
        /// <param name="dateTime">The DateTime (UTC) to set</param>
        /// <returns>Result of operation</returns>
        public Task<ValueResponse<int>> SetCurrentDateTimeAsync(DateTime dateTime)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                using (BinaryWriter writer = new BinaryWriter(stream))
                {
                    DateTime utcDateTime = dateTime.ToUniversalTime();
                    writer.Write((uint)utcDateTime.Second);
                    writer.Write((uint)utcDateTime.Minute);
                    writer.Write((uint)utcDateTime.Hour);
                    writer.Write((uint)utcDateTime.Day);
                    writer.Write((uint)utcDateTime.DayOfWeek);
                    writer.Write((uint)utcDateTime.DayOfYear);
                    writer.Write((uint)utcDateTime.Month);
                    writer.Write((uint)utcDateTime.Year);
                    writer.Flush();
                    return SendRequestAsync<int>(Box3Command.SetCurrentDateTime, stream.ToArray());
                }
            }
        }

        /// <summary>
        /// Gets current date time on the device
        /// </summary>
        /// <returns>Result of operation</returns>
        public Task<ValueResponse<DateTime>> GetCurrentDateTimeAsync()
        {
            return SendRequestAsync<DateTime>(Box3Command.GetCurrentDateTime);
        }

        /// <summary>
        /// Sets power on the external ESP32 3.3 Volt device
        /// </summary>
        /// <param name="isOn">True if 3.3 volt power should be enabled</param>
        /// <returns>Result of operation</returns>
        public Task<ValueResponse<int>> SetPowerExternal33VAsync(bool isOn)
        {
            return SendRequestAsync<int>(Box3Command.SetPowerExternal33V, (byte)(isOn ? 1 : 0));
        }

        /// <summary>
        /// Sets power on the external ESP32 5 Volt device
        /// </summary>
        /// <param name="isOn">True if 5 volt power should be enabled</param>
        /// <returns>Result of operation</returns>
        public Task<ValueResponse<int>> SetPowerExternal5VAsync(bool isOn)
        {
            return SendRequestAsync<int>(Box3Command.SetPowerExternal5V, (byte)(isOn ? 1 : 0));
        }

        /// <summary>
        /// Synchronize clock peripherals
        /// </summary>
        /// <returns>Result of operation</returns>
        public Task<ValueResponse<int>> SynchronizeClockPeripheralsAsync()
        {
            return SendRequestAsync<int>(Box3Command.SynchronizeClockPeripherals);
        }

        /// <summary>
        /// Get clock values in ticks (1 tick = 100 nanoseconds) from all connected peripherals including itself using a snapshot based approach
        /// </summary>
        /// <returns>Result of operation</returns>
        public Task<ValueResponse<KeyValuePair<ushort, long>[]>> GetClockPeripheralsAsync()
        {
            return SendRequestAsync<KeyValuePair<ushort, long>[]>(Box3Command.GetClockPeripherals);
        }

        /// <summary>
        /// Sets the device into power save mode where all external power sources are disabled, suspends the BLE connection and sets the CPU into stand by mode
        /// </summary>
        /// <param name="isOn">True if the device should go into power save mode</param>
        /// <returns>Result of operation</returns>
        public Task<ValueResponse<int>> SetPowerSaveAsync(bool isOn)
        {
            return SendRequestAsync<int>(Box3Command.SetPowerSave, (byte)(isOn ? 1 : 0));
        }

        /// <summary>
        /// Set device under voltage levels (0-65535)
        /// </summary>
        /// <param name="levels">One or two elements representing the thresholds (lowest value first if two values)</param>
        /// <returns>Result of operation</returns>
        public Task<ValueResponse<int>> SetUnderVoltageLevelsRawAsync(params ushort[] levels)
        {
            byte[] data = new byte[levels.Length*sizeof(ushort)];

            Buffer.BlockCopy(levels, 0, data, 0, data.Length);

            return SendRequestAsync<int>(Box3Command.SetUnderVoltageLevels, data);
        }

        /// <summary>
        /// Set device under voltage levels in volts (V)
        /// </summary>
        /// <param name="levels">One or two elements representing the thresholds in volt (lowest value first if two values)</param>
        /// <returns>Result of operation</returns>
        public Task<ValueResponse<int>> SetUnderVoltageLevelsAsync(params double[] levels)
        {
            ushort[] sendLevels = new ushort[levels.Length];

            for (int i = 0; i < levels.Length; i++)
            {
                sendLevels[i] = (ushort)Math.Round(levels[i] / 0.00488);
            }

            return SetUnderVoltageLevelsRawAsync(sendLevels);
        }

        /// <summary>
        /// Gets device under voltage levels
        /// In order to get this value in Volt (V), this value needs to be multiplied with 0.00488
        /// </summary>
        /// <returns>Result of operation and threshold level(s) (lowest value first if two values)</returns>
        public Task<ValueResponse<ushort[]>> GetUnderVoltageLevelsRawAsync()
        {
            return SendRequestAsync<ushort[]>(Box3Command.GetUnderVoltageLevels);
        }

        /// <summary>
        /// Gets device under voltage levels in Volts (V)
        /// </summary>
        /// <returns>result of operation and threshold level(s) in Volts (V) (lowest value first if two values)</returns>
        public async Task<ValueResponse<double[]>> GetUnderVoltageLevelsAsync()
        {
            var levels = await GetUnderVoltageLevelsRawAsync();

            ValueResponse<double[]> result = new ValueResponse<double[]>(levels);

            if (!levels.IsTimeout && levels.Error == 0 && levels.Value != null)
            {
                double[] actualLevels = new double[levels.Value.Length];

                for (int i = 0; i < actualLevels.Length; i++)
                {
                    actualLevels[i] = levels.Value[i] * 0.00488;
                }

                result.Value = actualLevels;
            }

            return result;
        }

        /// <summary>
        /// Gets a history of 100 last measured battery voltages with index 0 being the most recent voltage
        /// In order to get this value in Volt (V), this value needs to be multiplied with 0.00488
        /// </summary>
        /// <returns>Result of operation and last measured voltages</returns>
        public Task<ValueResponse<ushort[]>> GetLastVoltagesRawAsync()
        {
            return SendRequestAsync<ushort[]>(Box3Command.GetLastVoltages);
        }

        /// <summary>
        /// Gets a history of 100 last measured battery voltages with index 0 being the most recent voltage in Volts (V)
        /// </summary>
        /// <returns>Result of operation and last measured voltages in Volts</returns>
        public async Task<ValueResponse<double[]>> GetLastVoltagesAsync()
        {
            var voltages = await GetLastVoltagesRawAsync();

            ValueResponse<double[]> result = new ValueResponse<double[]>(voltages);

            if (!voltages.IsTimeout && voltages.Error == 0 && voltages.Value != null)
            {
                double[] actualVoltages = new double[voltages.Value.Length];

                for (int i = 0; i < actualVoltages.Length; i++)
                {
                    actualVoltages[i] = voltages.Value[i] * 0.00488;
                }

                result.Value = actualVoltages;
            }

            return result;
        }

        /// <summary>
        /// Sets status of automatic change of device name
        /// </summary>
        /// <param name="isOn">True if the bluetooth name should be changed dynamically to reflect data being sent from the device</param>
        /// <returns>Result of operation</returns>
        public Task<ValueResponse<int>> SetAutomaticNameChangeAsync(bool isOn)
        {
            return SendRequestAsync<int>(Box3Command.SetAutomaticNameChange, (byte)(isOn ? 1 : 0));
        }

        /// <summary>
        /// Gets status of automatic change of device name
        /// </summary>
        /// <returns>Result of operation and status of automatic name change</returns>
        public Task<ValueResponse<bool>> GetAutomaticNameChangeAsync()
        {
            return SendRequestAsync<bool>(Box3Command.GetAutomaticNameChange);
        }

        /// <summary>
        /// Sets bluetooth device name
        /// </summary>
        /// <param name="name">The name to set</param>
        /// <returns>Result of operation</returns>
        public Task<ValueResponse<int>> SetBluetoothDeviceNameAsync(string name)
        {
            var bytes = Encoding.UTF8.GetBytes(name);
            
            return SendRequestAsync<int>(Box3Command.SetBluetoothDeviceName, bytes.Concat((byte)0));
        }

        /// <summary>
        /// Gets current bluetooth device name
        /// </summary>
        /// <returns>Result of operation and bluetooth device name</returns>
        public Task<ValueResponse<string>> GetBluetoothDeviceNameAsync()
        {
            return SendRequestAsync<string>(Box3Command.GetBluetoothDeviceName);
        }
        
        /// <summary>
        /// Sets the device into power off mode where all external power sources are disabled, closes the BLE connection and sets the CPU into power off mode
        /// </summary>
        /// <returns>Result of operation</returns>
        public Task<ValueResponse<int>> SetPowerOffAsync()
        {
            return SendRequestAsync<int>(Box3Command.SetPowerOff);
        }

        /// <summary>
        /// Sets the power save timeout value for the device
        /// Set to 0 to disable the feature 
        /// </summary>
        /// <param name="timeoutMilliseconds">The timeout in milliseconds</param>
        /// <returns>Result of operation</returns>
        public Task<ValueResponse<int>> SetPowerSaveTimeoutAsync(uint timeoutMilliseconds)
        {
            return SendRequestAsync<int>(Box3Command.SetPowerSaveTimeout, BitConverter.GetBytes(timeoutMilliseconds));
        }

        /// <summary>
        /// Gets temperature of the device (0-65535)
        /// This is synonymous with the raw data from the ADC of the chip
        /// </summary>
        /// <returns>Result of operation and temperature</returns>
        public Task<ValueResponse<ushort>> GetTemperatureRawAsync()
        {
            return SendRequestAsync<ushort>(Box3Command.GetTemperature);
        }

        /// <summary>
        /// Gets temperature of the device in Celsius (°C)
        /// </summary>
        /// <returns>Result of operation and temperature in °C</returns>
        public async Task<ValueResponse<double>> GetTemperatureAsync()
        {
            var reply = await GetTemperatureRawAsync();

            ValueResponse<double> result = new ValueResponse<double>(reply);
            if (!reply.IsTimeout && reply.Error == 0)
            {
                result.Value = reply.Value * 0.125;
            }
            return result;
        }

        /// <summary>
        /// Add device at a specific address to the list of connected devices (This command will fail if this device already is present in the list of connected devices)
        /// </summary>
        /// <param name="deviceAddress">The address of the device</param>
        /// <param name="deviceTypeId">The numeric type id of the device</param>
        /// <param name="portNumber">The port the device is connected to</param>
        /// <param name="guid">The GUID of the device</param>
        /// <returns>Result of operation</returns>
        public Task<ValueResponse<int>> AddDeviceAsync(ushort deviceAddress, string deviceTypeId, byte portNumber, Guid guid)
        {
            using MemoryStream dataStream = new MemoryStream();
            using BinaryWriter writer = new BinaryWriter(dataStream);

            writer.Write(deviceAddress);
            writer.Write(UInt32.Parse(deviceTypeId));
            writer.Write(portNumber);
            writer.Write(guid.ToByteArray());

            return SendRequestAsync<int>(Box3Command.AddDevice, dataStream.ToArray());
        }

        /// <summary>
        /// Get the GUID of a device if it is connected to the device
        /// </summary>
        /// <param name="portNumber">the port you are planning on connecting a device to</param>
        /// <param name="timeoutMilliseconds">a timeout in milliseconds (default 3000ms)</param>
        /// <returns>Result of operation and the GUID response</returns>
        public Task<ValueResponse<GuidFromPortResponse>> GetGuidFromPortAsync(byte portNumber, int timeoutMilliseconds = 3000)
        {
            return SendRequestAsync<GuidFromPortResponse>(timeoutMilliseconds, Box3Command.GetGuidFromPort, portNumber);
        }

        /// <summary>
        /// Gets the addresses of the connected devices
        /// </summary>
        /// <returns>Result of operation and the addresses of the connected devices</returns>
        public Task<ValueResponse<ushort[]>> GetConnectedDevicesAsync()
        {
            return SendRequestAsync<ushort[]>(Box3Command.GetConnectedDevices);
        }

        /// <summary>
        /// Polling is not supported by this sensor
        /// </summary>
        void IPowerSupplySource.Poll()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Gets battery voltage
        /// </summary>
        /// <returns>Result of operation and battery voltage</returns>
        public async Task<ValueResponse<double>> GetBatteryVoltageAsync()
        {
            var result = await GetLastVoltagesAsync();

            ValueResponse<double> voltage = new ValueResponse<double>(result);
            if (result.IsSuccessful)
            {
                voltage.Value = result.Value.First();
            }

            return voltage;
        }

        /// <summary>
        /// Gets low battery voltage threshold
        /// </summary>
        /// <returns>Result of operation and low battery voltage threshold</returns>
        public async Task<ValueResponse<double>> GetLowBatteryVoltageThresholdAsync()
        {
            var result = await GetUnderVoltageLevelsAsync();

            ValueResponse<double> voltage = new ValueResponse<double>(result);
            if (result.IsSuccessful)
            {
                voltage.Value = result.Value.First();
            }

            return voltage;
        }

        #region IBatterySensor

        double IBatterySource.CalculatePercentage(double currentSingleCellVoltage)
        {
            return BatteryInformation.CalculatePercentage(currentSingleCellVoltage);
        }

        /// <summary>
        /// Turns on external power
        /// </summary>
        /// <returns>Result of operation</returns>
        public async Task<int> TurnOnExternalPowerAsync()
        {
            var result33Volt = await SetPowerExternal33VAsync(true);
            var result5Volt = await SetPowerExternal5VAsync(true);

            if (result33Volt.IsSuccessful && result5Volt.IsSuccessful)
            {
                return 0; // No error
            }

            return -100;
        }

        /// <summary>
        /// Turns off external power
        /// </summary>
        /// <returns>Result of operation</returns>
        public async Task<int> TurnOffExternalPowerAsync()
        {
            var result33Volt = await SetPowerExternal33VAsync(false);
            var result5Volt = await SetPowerExternal5VAsync(false);

            if (result33Volt.IsSuccessful && result5Volt.IsSuccessful)
            {
                return 0; // No error
            }

            return -100;
        }
        #endregion
        /// <summary>
        /// Retrieves the guid from all ports
        /// </summary>
        /// <param name="timeoutMilliseconds">a timeout in milliseconds per port (default 5000ms)</param>
        /// <returns>One response per port</returns>
        public async Task<IEnumerable<GuidFromPortResponse>> GetGuidFromAllPortsAsync(int timeoutMilliseconds = 5000)
        {
            GuidFromPortResponse[] guidResults = new GuidFromPortResponse[2];
            
            // Populate the guidResults, so we have a response for each port in case we don't get a response
            // from all ports. The updated error code can be used to identify if the response should be used or not.
            guidResults.Populate(new GuidFromPortResponse { ResultErrorCode = GuidFromPortErrorCode.NoResponse });

            for (byte i = 0; i < guidResults.Length; i++)
            {
                var valueResponse = await GetGuidFromPortAsync(i, timeoutMilliseconds);

                if (valueResponse.IsSuccessful)
                {
                    guidResults[i] = valueResponse.Value;
                }
            }
                
            return guidResults;
        }

        /// <summary>
        /// Get the Bluetooth NINA version
        /// </summary>
        /// <returns>ValueResponse containing the Bluetooth NINA version string</returns>
        public Task<ValueResponse<string>> GetBluetoothNinaVersionAsync()
        {
            return SendRequestAsync<string>(Box3Command.GetBluetoothNinaVersion);
        }

        #endregion
    }
}
