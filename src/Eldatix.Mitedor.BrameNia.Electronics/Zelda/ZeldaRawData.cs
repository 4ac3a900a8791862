/*
 * Holds one timestamped sensor sample with temperature, humidity, charger register bytes and
 * fuel-gauge register bytes. The charger bytes are turned into a ChargeRegister and the fuel-gauge
 * bytes into a FuelGaugeRegister when the sample is built. The sample can be written out as one
 * separator-delimited text line. A split stage takes a stream of these samples and exposes four
 * ushort-array outputs, which it registers in Init.
 */
using Eldatix.Mitedor.BrameNia.Electronics.Sensors.Bq25611d;
using Eldatix.Mitedor.BrameNia.Electronics.Sensors.Max17055;
using Eldatix.Mitedor.Common.Processing;
using System;
using System.Text;

namespace Eldatix.Mitedor.BrameNia.Electronics.Zelda
{
    public class ZeldaRawData : RawData
    {
        public ushort Temperature { get; }
        public ushort Humidity { get; }
        public byte[] ChargingRegisterBytes { get; }
        public ChargeRegister ChargingRegister { get; }

        public byte[] FuelGaugeRegisterBytes { get; }
        public FuelGaugeRegister FuelGauge { get; }
        /// <summary>
        /// The raw arrays are stored by reference next to their parsed forms, so ToRawDataString
        /// prints the array contents as they are at call time.
        /// </summary>
        public ZeldaRawData(TimeSpan relativeTime, ushort temperature, ushort humidity, byte[] chargingRegisterBytes, Max17055Config config, params byte[] fuelGaugeRegister) : base(relativeTime)
        {
            Temperature = temperature;
            Humidity = humidity;
            ChargingRegisterBytes = chargingRegisterBytes;
            ChargingRegister = ChargeRegister.Create(chargingRegisterBytes);
            FuelGaugeRegisterBytes = fuelGaugeRegister;
            FuelGauge = new FuelGaugeRegister(config, fuelGaugeRegister);
        }

        /// <summary>
        /// samplePeriod is ignored, so the line depends only on this sample and the separator.
        /// </summary>
        public override string ToRawDataString(TimeSpan? samplePeriod = null, string separator = ";")
        {
            return ToRawDataString(this, separator);
        }
        public static string ToRawDataString(ZeldaRawData rawData, string separator = ";")
        {
            StringBuilder stringBuilder = new StringBuilder();
            // "F4" follows the current culture, so a decimal comma is swapped for a point; for
            // example, 1234.5 ms becomes "1234.5000".
            stringBuilder.Append(rawData.RelativeTime.TotalMilliseconds.ToString("F4").Replace(',', '.'));
            stringBuilder.Append(separator);
            stringBuilder.Append(rawData.Temperature);
            stringBuilder.Append(separator);
            stringBuilder.Append(rawData.Humidity);
            stringBuilder.Append(separator);
            // Only these two parsed charger fields get their own columns; the rest appear only
            // through the raw bytes below.
            stringBuilder.Append(rawData.ChargingRegister.ChargerStatus);
            stringBuilder.Append(separator);
            stringBuilder.Append(rawData.ChargingRegister.VbusGd);
            stringBuilder.Append(separator);
            // Each byte is printed in decimal and followed by the separator, so the line ends with
            // a trailing separator; for example, bytes {3, 200} give "3;200;".
            for (int i = 0; i < rawData.ChargingRegisterBytes.Length; i++)
            {
                stringBuilder.Append(rawData.ChargingRegisterBytes[i]);
                stringBuilder.Append(separator);
            }
            for (int i = 0; i < rawData.FuelGaugeRegisterBytes.Length; i++)
            {
                stringBuilder.Append(rawData.FuelGaugeRegisterBytes[i]);
                stringBuilder.Append(separator);
            }
            stringBuilder.AppendLine();
            return stringBuilder.ToString();
        }
    }
    internal class ZeldaRawDataSourceSplit : RawDataSourceSplitBase<ZeldaRawData>
    {
        /// <summary>
        /// The array index order matches the four properties below and the order in which Init
        /// registers the outputs.
        /// </summary>
        private readonly LazyDataSource<ushort[]>[] sources = new LazyDataSource<ushort[]>[] { new LazyDataSource<ushort[]>(), new LazyDataSource<ushort[]>(), new LazyDataSource<ushort[]>(), new LazyDataSource<ushort[]>() };
        public ISingleDataSource<ushort[]> Voltage => sources[0];
        public ISingleDataSource<ushort[]> Current => sources[1];

        public ISingleDataSource<ushort[]> AccumulatedChargeUsed => sources[2];
        public ISingleDataSource<ushort[]> Temperature => sources[3];

        public ZeldaRawDataSourceSplit(ISingleDataSource<ZeldaRawData> input) : base(input)
        {
        }

        protected override void Init(params object[] initParameters)
        {
            // OutputTypes has one ushort[] entry per source, in the same order that AddOutput
            // registers the sources.
            OutputTypes = new Type[] { typeof(ushort[]), typeof(ushort[]), typeof(ushort[]), typeof(ushort[]) };
            foreach (var output in sources)
            {
                AddOutput(output);
            }
        }
    }
}
