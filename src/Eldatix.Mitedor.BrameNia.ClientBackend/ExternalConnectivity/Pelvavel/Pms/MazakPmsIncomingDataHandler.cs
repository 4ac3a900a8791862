/*
 * Decodes each binary packet raised by the data bridge into eight per-axis load, speed and
 * position series plus four scalar values, each stamped with the packet's timestamp. The
 * constructor subscribes to the bridge and creates eight sources per axis list, and Dispose
 * unsubscribes. Consumers read the values through the read-only source properties.
 */
using Eldatix.Mitedor.BrameNia.Machine;
using Eldatix.Mitedor.Common.Processing;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Pelvavel.Pms;

internal class MazakPmsIncomingDataHandler : IDisposable
{
    private readonly IDataBridge dataBridge;

    public const int NumberOfAxes = 8;
    public IReadOnlyList<ISingleDataSource<double>> AxesLoad => axesLoad.AsReadOnly();
    public IReadOnlyList<ISingleDataSource<double>> AxesSpeed => axesSpeed.AsReadOnly();
    public IReadOnlyList<ISingleDataSource<double>> AxesPosition => axesPosition.AsReadOnly();
    public ISingleDataSource<ushort> CutNumber => cutNumber;
    public ISingleDataSource<R27197> StatusRegister => statusRegister;

    public ISingleDataSource<double> FeedRate => feedRate;
    public ISingleDataSource<ushort> Spare => spare;

    /// <summary>
    /// Read while decoding each packet to pick that axis's speed scale, so a change affects only
    /// packets decoded afterwards.
    /// </summary>
    public AxisMode[] AxisModes { get; } = new AxisMode[NumberOfAxes];

    private readonly List<DataSource<double>> axesLoad = new();
    private readonly List<DataSource<double>> axesSpeed = new();
    private readonly List<DataSource<double>> axesPosition = new();
    private readonly DataSource<ushort> cutNumber = new();
    private readonly DataSource<R27197> statusRegister = new();
    private readonly DataSource<double> feedRate = new();
    private readonly DataSource<ushort> spare = new();

    public MazakPmsIncomingDataHandler(IDataBridge dataBridge)
    {
        this.dataBridge = dataBridge;

        dataBridge.BridgeDataReceived += OnBridgeDataReceived;

        for (int i = 0; i < NumberOfAxes; i++)
        {
            axesLoad.Add(new DataSource<double>());
            axesSpeed.Add(new DataSource<double>());
            axesPosition.Add(new DataSource<double>());
        }
    }

    private void OnBridgeDataReceived(object? sender, BridgeDataReceivedEventArgs e)
    {
        // BinaryReader reads little-endian, and the packet layout used is 8 × (2 + 2) bytes, then
        // 8 × 4, then 4 × 2, which is 72 bytes in all. A shorter packet throws
        // EndOfStreamException partway, after earlier sources have already received values.
        using var binaryReader = new BinaryReader(new MemoryStream(e.Data.ToArray()));

        for (int axisIdx = 0; axisIdx < NumberOfAxes; axisIdx++)
        {
            axesLoad[axisIdx].AddData(binaryReader.ReadUInt16() * 0.01, e.Timestamp.ToBinary());
            // Raw 1500 gives 15.0 for a rotational axis and 1.5 otherwise.
            axesSpeed[axisIdx].AddData(binaryReader.ReadInt16() * (AxisModes[axisIdx] == AxisMode.Rotational ? 0.01 : 0.001) , e.Timestamp.ToBinary());
        }

        for (int axisIdx = 0; axisIdx < NumberOfAxes; axisIdx++)
        {
            // Raw -12345 gives -123.45.
            axesPosition[axisIdx].AddData(binaryReader.ReadInt32() * 0.01, e.Timestamp.ToBinary());
        }

        cutNumber.AddData(binaryReader.ReadUInt16(), e.Timestamp.ToBinary());
        statusRegister.AddData((R27197)binaryReader.ReadUInt16(), e.Timestamp.ToBinary());
        // Unlike the axis values, feed rate is stored unscaled.
        feedRate.AddData(binaryReader.ReadUInt16(), e.Timestamp.ToBinary());
        spare.AddData(binaryReader.ReadUInt16(), e.Timestamp.ToBinary());
    }

    public void Dispose()
    {
        // Without this, the bridge's event keeps this handler reachable and still feeding its
        // sources.
        dataBridge.BridgeDataReceived -= OnBridgeDataReceived;
    }
}
