/*
 * Talks to one sensor module over a packet protocol: request methods encode their payloads and
 * send them by command byte, and HandleSpecificCommandResponse decodes each reply by that same
 * command and passes the parsed value, a trailing remaining count and a protocol error to
 * BaseSensorModule.HandleResponse. HandleStreaming decodes each streamed sample and pushes
 * battery, charging and power readings into data sources. Those sources are created lazily on
 * first access through the IBatterySource properties, so sources nobody has asked for are skipped.
 * Temperature is a raw source scaled by a constant; the constructor creates it through
 * SetUpForStreaming and registers it as a temperature sensor source. Device-connection
 * notifications trigger a refresh of the connected device list.
 */
using Eldatix.Mitedor.Common.Extensions;
using Eldatix.Mitedor.BrameNia.Electronics.Sensors;
using Eldatix.Mitedor.BrameNia.Electronics.Sensors.Bq25611d;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Processing = Eldatix.Mitedor.Common.Processing;
using Teeness = Eldatix.Mitedor.BrameNia.Protocols.Mivelin;

namespace Eldatix.Mitedor.BrameNia.Electronics.Zelda;

public class ZeldaSensor
    : SensorModuleType<ZeldaRawData, ZeldaStartStreamParameters>, Firmware.IFirmwareUpdateIap, IBatterySource, IPowerSupplySource, ISensorSource, ITemperatureSource, IParentNode, IBufferSampling
{
    /// <summary>
    /// Raw temperature readings, filled by the GetTemperature reply handler; Temperature wraps it
    /// with a scale factor.
    /// </summary>
    private Processing.DataSource<double>? _temperatureRawDataSource;
    private Processing.Arithmetic.MultiplyConstant? _temperatureDataSource;
    /// <summary>
    /// Sources handed to streaming setup; SetUpForStreaming fills it with the raw temperature
    /// source only while it is null or empty, so repeated setup keeps the same array.
    /// </summary>
    private Processing.DataSource<double>[]? _rawDataSources;

    /// <summary>
    /// Backs both ITemperatureSource.Sources and GetAllSources, so both see the same single entry
    /// added by the constructor.
    /// </summary>
    private readonly List<TemperatureSensorSource> temperatureSensorSources = [];

    public override ZeldaStartStreamParameters StartStreamParameters { get; set; } = new ZeldaStartStreamParameters();

    private Battery? _batteryInformation;
    private Processing.DataSource<double>? _voltageDataSource;
    private Processing.DataSource<double>? _currentDataSource;
    private Processing.DataSource<double>? _accumulatedChargeUsedDataSource;
    private Processing.DataSource<double>? _batteryPercentageDataSource;
    private Processing.DataSource<bool>? _batteryChargingDataSource;
    private Processing.DataSource<bool>? _externalPowerConnectedDataSource;
    private Processing.DataSource<TimeSpan>? _timeRemainingEmptyDataSource;
    private Processing.DataSource<bool>? _batteryConnectedDataSource;
    /// <summary>
    /// Battery cell model that BatteryInformation uses to turn a single-cell voltage into a
    /// percentage.
    /// </summary>
    private readonly LG18650 _batteryCell = new(2.6);

    /// <summary>
    /// Receives clock peripheral lists from GetClockPeripherals replies, but only when the list
    /// size matches the known child devices.
    /// </summary>
    private readonly Processing.DataSource<KeyValuePair<ushort, long>[]> ClockPeripheralsSource = new();

    /// <summary>
    /// StartStreamParameters has an initializer, and initializers run before the base constructor,
    /// so SetUpForStreaming can read SamplePeriodMilliseconds here. SetUpForStreaming also creates
    /// the raw temperature source before Temperature wraps it on the next line.
    /// </summary>
    public ZeldaSensor(ISensorModule baseSensorModule) : base(baseSensorModule)
    {
        SetUpForStreaming();
        temperatureSensorSources.Add(new TemperatureSensorSource(Temperature, TemperatureSensorPosition.PcbSurface, false, null));
    }

    public override IReadOnlyDictionary<string, string> CompatibleDevices => CompatibleDevicesDictionary;

    /// <summary>
    /// Keys are device type ids as strings; AddDeviceAsync parses such an id with uint.Parse before
    /// sending it.
    /// </summary>
    public static IReadOnlyDictionary<string, string> CompatibleDevicesDictionary { get; } = new Dictionary<string, string>()
    {
        { "174695", "Zelda" },
        { "183932", "ZeldaBT5" }
    }.AsReadOnly();

    int Firmware.IFirmwareUpdateIap.PacketSize => 1024;

    /// <summary>
    /// Sample rate in hertz from the period in milliseconds, for example a 100 ms period gives 10
    /// Hz; because 1000.0 is a double, a zero period gives positive infinity rather than an
    /// exception.
    /// </summary>
    double IBufferSampling.SampleRate => 1000.0 / StartStreamParameters.SamplePeriodMilliseconds;

    int IBufferSampling.BufferSize => StartStreamParameters.BufferSize;

    /// <summary>
    /// Created on first access; because the constructor calls SetUpForStreaming, it already exists
    /// once construction finishes.
    /// </summary>
    public Processing.ISingleDataSource<double> TemperatureRaw => _temperatureRawDataSource ?? (_temperatureRawDataSource = new Processing.DataSource<double>());

    /// <summary>
    /// Scales each raw reading by 0.125, so a raw value of 200 becomes 25.0.
    /// </summary>
    public Processing.ISingleDataSource<double> Temperature => _temperatureDataSource ?? (_temperatureDataSource = new Processing.Arithmetic.MultiplyConstant(TemperatureRaw, 0.125));

    IReadOnlyCollection<TemperatureSensorSource> ITemperatureSource.Sources => temperatureSensorSources;

    IEnumerable<ISensorSourceWithDescription> ITemperatureSource.GetAllSources()
    {
        return temperatureSensorSources;
    }

    /// <summary>
    /// Built on first use from the cell model and the lazily created Voltage and Current sources,
    /// so calling it creates those sources too.
    /// </summary>
    private Battery BatteryInformation => _batteryInformation ?? (_batteryInformation = new Battery(_batteryCell, Voltage, Current));

    public Processing.ISingleDataSource<double> Voltage => _voltageDataSource ?? (_voltageDataSource = new Processing.DataSource<double>());

    public Processing.ISingleDataSource<double> Current => _currentDataSource ?? (_currentDataSource = new Processing.DataSource<double>());

    /// <summary>
    /// Each IBatterySource property creates its source on first access; until then
    /// HandleStreaming's null-conditional AddData calls skip that value.
    /// </summary>
    Processing.ISingleDataSource<double> IBatterySource.AccumulatedChargeUsed => _accumulatedChargeUsedDataSource ?? (_accumulatedChargeUsedDataSource = new Processing.DataSource<double>());

    Processing.ISingleDataSource<double> IBatterySource.Percentage => _batteryPercentageDataSource ?? (_batteryPercentageDataSource = new Processing.DataSource<double>());

    Processing.ISingleDataSource<bool> IBatterySource.Charging => _batteryChargingDataSource ?? (_batteryChargingDataSource = new Processing.DataSource<bool>());

    Processing.ISingleDataSource<bool> IBatterySource.ExternalPowerConnected => _externalPowerConnectedDataSource ?? (_externalPowerConnectedDataSource = new Processing.DataSource<bool>());

    Processing.ISingleDataSource<TimeSpan> IBatterySource.TimeRemainingEmpty => _timeRemainingEmptyDataSource ?? (_timeRemainingEmptyDataSource = new Processing.DataSource<TimeSpan>());

    Processing.ISingleDataSource<bool> IBatterySource.BatteryConnected => _batteryConnectedDataSource ?? (_batteryConnectedDataSource = new Processing.DataSource<bool>());

    /// <summary>
    /// False because this module has no pollable power supply; Poll below throws, so callers must
    /// check this first.
    /// </summary>
    bool IPowerSupplySource.IsPollable => false;

    public Processing.ISingleDataSource<KeyValuePair<ushort, long>[]> ClockPeripherals => ClockPeripheralsSource;

    #region SpecificResponseHandling

    /// <summary>
    /// Dispatches on the command byte. Each case reads its payload fields in wire order, and most
    /// then read a final ushort remaining count before passing everything to HandleResponse.
    /// protocolError stays 0 unless the reply carries an error byte.
    /// </summary>
    public override void HandleSpecificCommandResponse(Teeness.Packet packet, byte command, BinaryReader binaryReader)
    {
        ushort remaining;
        var protocolError = 0;
        switch ((ZeldaCommand)command)
        {
            case ZeldaCommand.GetCurrentDateTime:
                // Eight uint32 fields in the order SetCurrentDateTimeAsync writes them; the two
                // discarded fields sit where that method writes DayOfWeek and DayOfYear.
                var second = (int)binaryReader.ReadUInt32();
                var minute = (int)binaryReader.ReadUInt32();
                var hour = (int)binaryReader.ReadUInt32();
                var day = (int)binaryReader.ReadUInt32();
                _ = binaryReader.ReadUInt32();
                _ = binaryReader.ReadUInt32();
                var month = (int)binaryReader.ReadUInt32();
                var year = (int)binaryReader.ReadUInt32();
                // The DateTime constructor throws ArgumentOutOfRangeException for impossible
                // fields such as month 0, so a malformed reply fails here before HandleResponse is
                // called.
                var currentTime = new DateTime(year, month, day, hour, minute, second, DateTimeKind.Utc);
                remaining = binaryReader.ReadUInt16();
                BaseSensorModule.HandleResponse(packet, remaining, currentTime, protocolError);
                break;

            case ZeldaCommand.GetClockPeripherals:
                var clockPeripheralsDictionary = new Dictionary<ushort, long>();
                // A payload of exactly five bytes is taken to start with a protocol error byte,
                // which is read before the record loop.
                if (packet.Data.Length == 5)
                {
                    protocolError = binaryReader.ReadByte();
                }
                // Each record is a ushort device address plus a uint32 offset, six bytes in all;
                // the loop stops once two bytes or fewer remain, leaving the remaining count.
                while (binaryReader.BaseStream.Length - binaryReader.BaseStream.Position > 2)
                {
                    var deviceAddress = binaryReader.ReadUInt16();
                    // The offset arrives in milliseconds and is stored as ticks, so 5 ms becomes
                    // 50,000 ticks.
                    var clockOffset = TimeSpan.FromMilliseconds(binaryReader.ReadUInt32()).Ticks;
                    // Dictionary.Add throws ArgumentException if the reply repeats a device
                    // address.
                    clockPeripheralsDictionary.Add(deviceAddress, clockOffset);
                }
                remaining = binaryReader.ReadUInt16();
                var clockPeripheralsResult = clockPeripheralsDictionary.ToArray();
                var childAddresses = BaseSensorModule.BrameNiaClient.GetChildAddressesFromNetworkAddress(BaseSensorModule.NetworkAddress);
                // For example, with three child addresses the reply must hold four entries to be
                // published. A null child list blocks publishing, but HandleResponse below still
                // receives the result.
                if (childAddresses != null && clockPeripheralsResult.Length == childAddresses.Length + 1) // +1 for the ZELDA SensorModule
                {
                    ClockPeripheralsSource.AddData(clockPeripheralsResult, packet.ReceivedTime.ToBinary(), true);
                }
                BaseSensorModule.HandleResponse(packet, remaining, clockPeripheralsResult, protocolError);
                break;

            case ZeldaCommand.GetUnderVoltageLevels:
                // Array initializer elements are evaluated left to right, so the two levels keep
                // their wire order.
                var levels = new[] { binaryReader.ReadUInt16(), binaryReader.ReadUInt16() };
                remaining = binaryReader.ReadUInt16();
                BaseSensorModule.HandleResponse(packet, remaining, levels, protocolError);
                break;

            case ZeldaCommand.GetLastVoltages:
                var voltages = new List<ushort>();
                // Reads ushort voltages until exactly two bytes remain; an eight-byte payload
                // gives three values followed by the remaining count.
                while (binaryReader.BaseStream.Position < binaryReader.BaseStream.Length - 2)
                {
                    voltages.Add(binaryReader.ReadUInt16());
                }
                remaining = binaryReader.ReadUInt16();
                BaseSensorModule.HandleResponse(packet, remaining, voltages.ToArray(), protocolError);
                break;

            case ZeldaCommand.GetConnectedDevices:
                var connectedDevices = new List<ushort>();
                // This bound uses packet.Data.Length rather than the stream length, and reads
                // device addresses until the position is within two bytes of it.
                while (binaryReader.BaseStream.Position < packet.Data.Length - 2)
                {
                    connectedDevices.Add(binaryReader.ReadUInt16());
                }
                remaining = binaryReader.ReadUInt16();
                BaseSensorModule.HandleResponse(packet, remaining, connectedDevices.ToArray(), protocolError);
                break;
            case ZeldaCommand.GetBluetoothDeviceName:
                // ReadBytes returns fewer bytes when the stream ends early; the last two bytes of
                // the array hold the remaining count, not name text.
                var bluetoothDeviceNameArray = binaryReader.ReadBytes(1500); //read rest of data
                // Decodes everything except the last two bytes, then trims trailing NUL padding;
                // the name is set as UTF-8 with a zero byte appended.
                var bluetoothDeviceName = Encoding.UTF8.GetString(bluetoothDeviceNameArray, 0, bluetoothDeviceNameArray.Length - 2).TrimEnd('\0');
                // BitConverter reads in host byte order, unlike BinaryReader, which always reads
                // little-endian.
                remaining = BitConverter.ToUInt16(bluetoothDeviceNameArray, bluetoothDeviceNameArray.Length - 2);
                BaseSensorModule.HandleResponse(packet, remaining, bluetoothDeviceName, protocolError);
                break;

            case ZeldaCommand.GetAutomaticNameChange:
                var isAutoChange = binaryReader.ReadByte() != 0;
                remaining = binaryReader.ReadUInt16();
                BaseSensorModule.HandleResponse(packet, remaining, isAutoChange, protocolError);
                break;

            case ZeldaCommand.GetTemperature:
                var temperature = binaryReader.ReadUInt16();
                // Feeds the raw source only if it exists, so a polled reading also updates
                // Temperature subscribers.
                _temperatureRawDataSource?.AddData(temperature);
                remaining = binaryReader.ReadUInt16();
                BaseSensorModule.HandleResponse(packet, remaining, temperature, protocolError);
                break;

            // Set commands answer with a confirmation only, so the reader is passed on whole
            // instead of being parsed here.
            case ZeldaCommand.EraseBlob:
            case ZeldaCommand.SetCurrentDateTime:
            case ZeldaCommand.SetPowerExternal33V:
            case ZeldaCommand.SetPowerExternal5V:
            case ZeldaCommand.SynchronizeClockPeripherals:
            case ZeldaCommand.SetPowerSave:
            case ZeldaCommand.SetUnderVoltageLevels:
            case ZeldaCommand.SetBluetoothDeviceName:
            case ZeldaCommand.SetPowerOff:
            case ZeldaCommand.SetPowerSaveTimeout:
            case ZeldaCommand.SetAutomaticNameChange:
            case ZeldaCommand.AddDevice:
                BaseSensorModule.HandleConfirmationResponse(packet, binaryReader);
                break;

            case ZeldaCommand.GetGuidFromPort:
                // This reply always starts with an error byte, which is cast straight to
                // GuidFromPortErrorCode.
                protocolError = binaryReader.ReadByte();
                var guidResult = new CustomResponses.GuidFromPortResponse
                {
                    ResultErrorCode = (CustomResponses.GuidFromPortErrorCode)protocolError
                };
                var guidBytes = binaryReader.ReadBytes(16);
                // new Guid(byte[]) needs exactly 16 bytes, so a short payload throws
                // ArgumentException here.
                var guid = new Guid(guidBytes);
                var portNumber = binaryReader.ReadByte();
                guidResult.GuidResult = guid;
                guidResult.PortNumber = portNumber;
                remaining = binaryReader.ReadUInt16();
                BaseSensorModule.HandleResponse(packet, remaining, guidResult, protocolError);
                break;
            case ZeldaCommand.GetBluetoothNinaVersion:
                // Parsed like the device name: UTF-8 text with NUL padding trimmed, and the
                // remaining count in the last two bytes.
                var ninaVersionArray = binaryReader.ReadBytes(1500); //read rest of data
                var ninaVersion = Encoding.UTF8.GetString(ninaVersionArray, 0, ninaVersionArray.Length - 2).TrimEnd('\0');
                remaining = BitConverter.ToUInt16(ninaVersionArray, ninaVersionArray.Length - 2);
                BaseSensorModule.HandleResponse(packet, remaining, ninaVersion, protocolError);
                break;

            default:
                // Commands that no case above matches are passed to the base handler.
                HandleUnknownCommand(packet, command, binaryReader);
                break;
        }
    }

    #endregion SpecificResponseHandling

    /// <summary>
    /// Sets up the sources handed to streaming and the staleness window for detecting that
    /// streaming has stopped.
    /// </summary>
    public override void SetUpForStreaming()
    {
        if (_rawDataSources == null || _rawDataSources.Length == 0)
        {
            _rawDataSources =
            [
                (Processing.DataSource<double>)TemperatureRaw
            ];
        }

        // Ten sample periods, for example 1 second when the period is 100 ms.
        BaseSensorModule.IsStreamingLastPacketCheckTime = TimeSpan.FromMilliseconds(StartStreamParameters.SamplePeriodMilliseconds * 10);
    }

    /// <summary>
    /// Each sample holds a uint32 millisecond timestamp, two ushorts, 13 bytes, and two bytes per
    /// selected fuel gauge value. C# evaluates the argument list left to right, so the reads follow
    /// that wire order.
    /// </summary>
    public override void HandleStreaming(BinaryReader binaryReader, Teeness.Packet packet)
    {
        var timestamp = TimeSpan.FromMilliseconds(binaryReader.ReadUInt32());
        var sample = new ZeldaRawData(timestamp,
            binaryReader.ReadUInt16(),
            binaryReader.ReadUInt16(),
            binaryReader.ReadBytes(13),
            StartStreamParameters.FuelGaugeConfig,
            binaryReader.ReadBytes(sizeof(ushort) * StartStreamParameters.FuelGaugeConfig.SelectedValues.Count));
        // Every value is stamped with the device timestamp in ticks rather than the receive time.
        // The null-conditional calls skip sources that no caller has opened yet.
        _externalPowerConnectedDataSource?.AddData(sample.ChargingRegister.VbusGd, timestamp.Ticks);
        _batteryConnectedDataSource?.AddData(sample.FuelGauge.IsBatteryConnected, timestamp.Ticks);
        // Charging counts as any charger status other than NotCharging.
        _batteryChargingDataSource?.AddData(sample.ChargingRegister.ChargerStatus != ChargingStatus.NotCharging, timestamp.Ticks);
        _voltageDataSource?.AddData(sample.FuelGauge.Voltage, timestamp.Ticks);
        _currentDataSource?.AddData(sample.FuelGauge.Current, timestamp.Ticks);
        _batteryPercentageDataSource?.AddData(sample.FuelGauge.StateOfChargePercentage, timestamp.Ticks);
        _timeRemainingEmptyDataSource?.AddData(sample.FuelGauge.EstimatedTimeToEmpty, timestamp.Ticks);

        // The whole sample goes to the raw data source only after its value has been created, so
        // streaming alone never creates it.
        if (_rawDataSource.IsValueCreated)
        {
            _rawDataSource.Value.AddData(sample);
        }
    }

    /// <summary>
    /// async void: the awaited refreshes run after this method returns to its caller, and
    /// exceptions from them cannot be caught there.
    /// </summary>
    public override async void HandleSpecificNotification(Teeness.Packet packet, ushort notificationId, BinaryReader binaryReader)
    {
        // The rest of the packet is taken as the notification text; unlike command replies, no
        // trailing remaining count is split off.
        byte[] notificationBytes = binaryReader.ReadBytes(1500); //read rest of data
        var notification = Encoding.UTF8.GetString(notificationBytes, 0, notificationBytes.Length).TrimEnd('\0');
        switch ((ZeldaNotification)notificationId)
        {
            // Each log call is guarded by a level check, so the message is only built when that
            // level is enabled.
            case ZeldaNotification.DeviceDisconnected:
                if (Common.Logging.Log.CheckLogLevel(Common.Logging.LogLevel.Information)) Common.Logging.Log.Write(Common.Logging.LogLevel.Information, "Device disconnected");
                if (Common.Logging.Log.CheckLogLevel(Common.Logging.LogLevel.Debug)) Common.Logging.Log.Write(Common.Logging.LogLevel.Debug, notification);
                break;

            case ZeldaNotification.DeviceConnectionRestored:
                if (Common.Logging.Log.CheckLogLevel(Common.Logging.LogLevel.Information)) Common.Logging.Log.Write(Common.Logging.LogLevel.Information, "Device reconnected");
                if (Common.Logging.Log.CheckLogLevel(Common.Logging.LogLevel.Debug)) Common.Logging.Log.Write(Common.Logging.LogLevel.Debug, notification);
                // A restored or new connection refreshes the connected device list; a disconnect
                // only logs.
                await BaseSensorModule.UpdateConnectedDevicesAsync();
                break;

            case ZeldaNotification.NewDeviceConnected:
                if (Common.Logging.Log.CheckLogLevel(Common.Logging.LogLevel.Information)) Common.Logging.Log.Write(Common.Logging.LogLevel.Information, "New device connected");
                if (Common.Logging.Log.CheckLogLevel(Common.Logging.LogLevel.Debug)) Common.Logging.Log.Write(Common.Logging.LogLevel.Debug, notification);
                await BaseSensorModule.UpdateConnectedDevicesAsync();
                break;

            default:
                if (Common.Logging.Log.CheckLogLevel(Common.Logging.LogLevel.Debug)) Common.Logging.Log.Write(Common.Logging.LogLevel.Debug, $"Unknown notification ID: {notificationId}, {notification}");
                break;
        }

        // Writes the raw notification bytes at trace level after any refresh has finished.
        if (Common.Logging.Log.CheckLogLevel(Common.Logging.LogLevel.Trace)) Common.Logging.Log.Write(Common.Logging.LogLevel.Trace, $"{notificationBytes.ToOutputString()}");
    }

    #region RequestSend

    /// <summary>
    /// The command enum is cast to a byte, so every ZeldaCommand value must fit in one byte.
    /// </summary>
    protected void SendCommand(ZeldaCommand command, params byte[] data) => base.SendCommand((byte)command, data);

    protected Task<ValueResponse<T>> SendRequestAsync<T>(ZeldaCommand command, params byte[] data) => base.SendRequestAsync<T>((byte)command, data);

    protected Task<ValueResponse<T>> SendRequestAsync<T>(int timeoutMilliseconds, ZeldaCommand command, params byte[] data) => base.SendRequestAsync<T>(timeoutMilliseconds, (byte)command, data);

    #endregion RequestSend

    #region SensorModuleMethods

    /// <summary>
    /// Converts to UTC first; for a DateTimeKind.Unspecified value, ToUniversalTime treats the
    /// input as local time.
    /// </summary>
    public Task<ValueResponse<int>> SetCurrentDateTimeAsync(DateTime dateTime)
    {
        // BinaryWriter writes the eight uint32 fields little-endian, in the order the
        // GetCurrentDateTime reply handler reads them back.
        using var memoryStream = new MemoryStream();
        using var binaryWriter = new BinaryWriter(memoryStream);
        var utcDateTime = dateTime.ToUniversalTime();
        binaryWriter.Write((uint)utcDateTime.Second);
        binaryWriter.Write((uint)utcDateTime.Minute);
        binaryWriter.Write((uint)utcDateTime.Hour);
        binaryWriter.Write((uint)utcDateTime.Day);
        binaryWriter.Write((uint)utcDateTime.DayOfWeek);
        binaryWriter.Write((uint)utcDateTime.DayOfYear);
        binaryWriter.Write((uint)utcDateTime.Month);
        binaryWriter.Write((uint)utcDateTime.Year);
        // Flushing before ToArray makes sure every written field is in the buffer.
        binaryWriter.Flush();
        return SendRequestAsync<int>(ZeldaCommand.SetCurrentDateTime, memoryStream.ToArray());
    }

    public Task<ValueResponse<DateTime>> GetCurrentDateTimeAsync()
    {
        return SendRequestAsync<DateTime>(ZeldaCommand.GetCurrentDateTime);
    }

    public Task<ValueResponse<int>> SetPowerExternal33VAsync(bool isOn)
    {
        // Switch commands send a single byte, 1 for on and 0 for off.
        return SendRequestAsync<int>(ZeldaCommand.SetPowerExternal33V, (byte)(isOn ? 1 : 0));
    }

    public Task<ValueResponse<int>> SetPowerExternal5VAsync(bool isOn)
    {
        return SendRequestAsync<int>(ZeldaCommand.SetPowerExternal5V, (byte)(isOn ? 1 : 0));
    }

    public Task<ValueResponse<int>> SynchronizeClockPeripheralsAsync()
    {
        return SendRequestAsync<int>(ZeldaCommand.SynchronizeClockPeripherals);
    }

    public Task<ValueResponse<KeyValuePair<ushort, long>[]>> GetClockPeripheralsAsync()
    {
        return SendRequestAsync<KeyValuePair<ushort, long>[]>(ZeldaCommand.GetClockPeripherals);
    }

    public Task<ValueResponse<int>> SetPowerSaveAsync(bool isOn)
    {
        return SendRequestAsync<int>(ZeldaCommand.SetPowerSave, (byte)(isOn ? 1 : 0));
    }

    public Task<ValueResponse<int>> SetUnderVoltageLevelsRawAsync(params ushort[] levels)
    {
        var levelBytes = new byte[levels.Length * sizeof(ushort)];
        // BlockCopy copies the ushorts in host byte order, two bytes each, so three levels make a
        // six-byte payload.
        System.Buffer.BlockCopy(levels, 0, levelBytes, 0, levelBytes.Length);
        return SendRequestAsync<int>(ZeldaCommand.SetUnderVoltageLevels, levelBytes);
    }

    /// <summary>
    /// Converts each level to raw steps of 0.00488; for example 3.3 gives 676.2, which rounds to
    /// 676. Math.Round rounds exact halves to the even neighbour.
    /// </summary>
    public Task<ValueResponse<int>> SetUnderVoltageLevelsAsync(params double[] levels)
    {
        var levelsAsRaw = new ushort[levels.Length];
        for (int i = 0; i < levels.Length; i++)
        {
            levelsAsRaw[i] = (ushort)Math.Round(levels[i] / 0.00488);
        }

        return SetUnderVoltageLevelsRawAsync(levelsAsRaw);
    }

    public Task<ValueResponse<ushort[]>> GetUnderVoltageLevelsRawAsync()
    {
        return SendRequestAsync<ushort[]>(ZeldaCommand.GetUnderVoltageLevels);
    }

    /// <summary>
    /// Copies status from the raw reply and converts values only when there was no timeout, no
    /// error and a non-null array; otherwise Value stays at its default.
    /// </summary>
    public async Task<ValueResponse<double[]>> GetUnderVoltageLevelsAsync()
    {
        var result = await GetUnderVoltageLevelsRawAsync();
        var convertedResult = new ValueResponse<double[]>(result);
        if (!result.IsTimeout && result.Error == 0 && result.Value != null)
        {
            var levels = new double[result.Value.Length];
            for (int i = 0; i < levels.Length; i++)
            {
                // Inverse of the set conversion: raw 676 gives 3.29888.
                levels[i] = result.Value[i] * 0.00488;
            }
            convertedResult.Value = levels;
        }
        return convertedResult;
    }

    public Task<ValueResponse<ushort[]>> GetLastVoltagesRawAsync()
    {
        return SendRequestAsync<ushort[]>(ZeldaCommand.GetLastVoltages);
    }

    public async Task<ValueResponse<double[]>> GetLastVoltagesAsync()
    {
        var result = await GetLastVoltagesRawAsync();
        var convertedResult = new ValueResponse<double[]>(result);
        if (!result.IsTimeout && result.Error == 0 && result.Value != null)
        {
            var voltages = new double[result.Value.Length];
            for (int i = 0; i < voltages.Length; i++)
            {
                voltages[i] = result.Value[i] * 0.00488;
            }
            convertedResult.Value = voltages;
        }
        return convertedResult;
    }

    public Task<ValueResponse<int>> SetAutomaticNameChangeAsync(bool isOn)
    {
        return SendRequestAsync<int>(ZeldaCommand.SetAutomaticNameChange, (byte)(isOn ? 1 : 0));
    }

    public Task<ValueResponse<bool>> GetAutomaticNameChangeAsync()
    {
        return SendRequestAsync<bool>(ZeldaCommand.GetAutomaticNameChange);
    }

    public Task<ValueResponse<int>> SetBluetoothDeviceNameAsync(string name)
    {
        // The name is sent as UTF-8 followed by a zero byte, matching the NUL trimming on the read
        // side.
        return SendRequestAsync<int>(ZeldaCommand.SetBluetoothDeviceName, Encoding.UTF8.GetBytes(name).Concat((byte)0));
    }

    public Task<ValueResponse<string>> GetBluetoothDeviceNameAsync()
    {
        return SendRequestAsync<string>(ZeldaCommand.GetBluetoothDeviceName);
    }

    public Task<ValueResponse<int>> SetPowerOffAsync()
    {
        return SendRequestAsync<int>(ZeldaCommand.SetPowerOff);
    }

    public Task<ValueResponse<int>> SetPowerSaveTimeoutAsync(uint timeoutMilliseconds)
    {
        // Four bytes in host byte order.
        return SendRequestAsync<int>(ZeldaCommand.SetPowerSaveTimeout, BitConverter.GetBytes(timeoutMilliseconds));
    }

    public Task<ValueResponse<ushort>> GetTemperatureRawAsync()
    {
        return SendRequestAsync<ushort>(ZeldaCommand.GetTemperature);
    }

    public async Task<ValueResponse<double>> GetTemperatureAsync()
    {
        var result = await GetTemperatureRawAsync();
        var convertedResult = new ValueResponse<double>(result);
        // On timeout or error the converted Value stays 0.0; otherwise raw 200 becomes 25.0.
        if (!result.IsTimeout && result.Error == 0)
        {
            convertedResult.Value = result.Value * 0.125;
        }
        return convertedResult;
    }

    /// <summary>
    /// The payload is 23 bytes: ushort address, uint32 type id, port byte and 16 GUID bytes.
    /// uint.Parse throws FormatException for a non-numeric deviceTypeId before anything is sent.
    /// </summary>
    public Task<ValueResponse<int>> AddDeviceAsync(ushort deviceAddress, string deviceTypeId, byte portNumber, Guid guid)
    {
        using var memoryStream = new MemoryStream();
        // Disposing the writer flushes it; MemoryStream.ToArray still works after the stream is
        // closed.
        using (var binaryWriter = new BinaryWriter(memoryStream))
        {
            binaryWriter.Write(deviceAddress);
            binaryWriter.Write(uint.Parse(deviceTypeId));
            binaryWriter.Write(portNumber);
            binaryWriter.Write(guid.ToByteArray());
        }
        return SendRequestAsync<int>(ZeldaCommand.AddDevice, memoryStream.ToArray());
    }

    public Task<ValueResponse<CustomResponses.GuidFromPortResponse>> GetGuidFromPortAsync(byte portNumber, int timeoutMilliseconds = 5000)
    {
        // Five seconds by default; GetGuidFromAllPortsAsync passes its own timeout through.
        return SendRequestAsync<CustomResponses.GuidFromPortResponse>(timeoutMilliseconds, ZeldaCommand.GetGuidFromPort, portNumber);
    }

    public Task<ValueResponse<ushort[]>> GetConnectedDevicesAsync()
    {
        return SendRequestAsync<ushort[]>(ZeldaCommand.GetConnectedDevices);
    }

    void IPowerSupplySource.Poll()
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// Takes the first entry of the last-voltages list, already converted by GetLastVoltagesAsync.
    /// </summary>
    public async Task<ValueResponse<double>> GetBatteryVoltageAsync()
    {
        var batteryVoltages = await GetLastVoltagesAsync();
        var returnValue = new ValueResponse<double>(batteryVoltages);

        if (batteryVoltages.IsSuccessful)
        {
            returnValue.Value = batteryVoltages.Value.First();
        }

        return returnValue;
    }

    /// <summary>
    /// Takes the first under-voltage level as the low-battery threshold.
    /// </summary>
    public async Task<ValueResponse<double>> GetLowBatteryVoltageThresholdAsync()
    {
        var batteryVoltageLevels = await GetUnderVoltageLevelsAsync();
        var returnValue = new ValueResponse<double>(batteryVoltageLevels);

        if (batteryVoltageLevels.IsSuccessful)
        {
            returnValue.Value = batteryVoltageLevels.Value.First();
        }

        return returnValue;
    }

    /// <summary>
    /// Delegates to BatteryInformation, which creates the battery model on first call.
    /// </summary>
    double IBatterySource.CalculatePercentage(double currentSingleCellVoltage)
    {
        return BatteryInformation.CalculatePercentage(currentSingleCellVoltage);
    }

    /// <summary>
    /// Both rails are switched in sequence even when the first request fails; the result is 0 only
    /// when both succeed, and -100 otherwise.
    /// </summary>
    public async Task<int> TurnOnExternalPowerAsync()
    {
        var setPowerExternal33VResult = await SetPowerExternal33VAsync(true);
        var setPowerExternal5VResponse = await SetPowerExternal5VAsync(true);

        return setPowerExternal33VResult.IsSuccessful && setPowerExternal5VResponse.IsSuccessful ? 0 : -100;
    }

    public async Task<int> TurnOffExternalPowerAsync()
    {
        var setPowerExternal33VResult = await SetPowerExternal33VAsync(false);
        var setPowerExternal5VResponse = await SetPowerExternal5VAsync(false);

        return setPowerExternal33VResult.IsSuccessful && setPowerExternal5VResponse.IsSuccessful ? 0 : -100;
    }

    public async Task<IEnumerable<CustomResponses.GuidFromPortResponse>> GetGuidFromAllPortsAsync(int timeoutMilliseconds = 5000)
    {
        // Two ports, 0 and 1, each starting as NoResponse so a port that fails keeps that entry.
        var guidResults = new CustomResponses.GuidFromPortResponse[2];
        guidResults.Populate(new CustomResponses.GuidFromPortResponse
        {
            ResultErrorCode = CustomResponses.GuidFromPortErrorCode.NoResponse
        });

        // Ports are queried one after another, so the worst case is twice the timeout, 10 seconds
        // with the default.
        for (byte portNumber = 0; portNumber < guidResults.Length; portNumber++)
        {
            var valueResponse = await GetGuidFromPortAsync(portNumber, timeoutMilliseconds);
            if (valueResponse.IsSuccessful)
            {
                guidResults[portNumber] = valueResponse.Value;
            }
        }
        return guidResults;
    }

    /// <summary>
    /// The reply is parsed by the GetBluetoothNinaVersion case as NUL-trimmed UTF-8 text.
    /// </summary>
    public Task<ValueResponse<string>> GetBluetoothNinaVersionAsync()
    {
        return SendRequestAsync<string>(ZeldaCommand.GetBluetoothNinaVersion);
    }

    #endregion SensorModuleMethods
}
