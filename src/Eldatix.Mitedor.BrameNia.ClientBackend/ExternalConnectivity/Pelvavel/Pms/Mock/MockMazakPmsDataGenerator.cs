/*
 * Builds simulated PMS frames from one MockChannelData per axis plus a randomly drifting status
 * register. Each frame is pushed into a data source that subscribers read. Channel generators
 * start in the constructor. Start creates a timer that fires immediately and then every second,
 * and Stop disposes it.
 */
using Eldatix.Mitedor.Common.Processing;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Pelvavel.Pms.Mock;

internal class MockMazakPmsDataGenerator
{
    private Timer? fromMachineDataTimer;

    private readonly DataSource<byte[]> dataSource = new();
    public ISingleDataSource<byte[]> DataSource => dataSource;
    private readonly List<MockChannelData> channels = new();
    private R27197 statusRegister;

    public MockMazakPmsDataGenerator()
    {
        for (int i = 0; i < MazakPmsIncomingDataHandler.NumberOfAxes; i++)
        {
            var channel = new MockChannelData();
            channels.Add(channel);
            channel.Start();
        }
    }

    private void UpdateFromMachineData(object? state)
    {
        var data = GenerateMockData();
        dataSource.AddData(data);
    }

    private byte[] GenerateMockData()
    {
        SetRandomStatusRegister();

        var dataList = new List<byte[]>();

        for (int i = 0; i < MazakPmsIncomingDataHandler.NumberOfAxes; i++)
        {
            // Load is offset by 10000 before the ushort cast, so a load of 5.3 becomes 10005,
            // written as two bytes in the platform's byte order.
            dataList.Add(BitConverter.GetBytes((ushort)(channels[i].Load.Output + 10000)));
            dataList.Add(BitConverter.GetBytes((short)channels[i].Speed.Output));
        }

        // Positions follow all load/speed pairs as four-byte ints, so with N axes a frame is 4N +
        // 4N + 8 bytes.
        for (int i = 0; i < MazakPmsIncomingDataHandler.NumberOfAxes; i++)
        {
            dataList.Add(BitConverter.GetBytes((int)channels[i].Position.Output));
        }

        // The final eight bytes are a zeroed word, the status register as a ushort, a fixed 100,
        // and another zeroed word.
        dataList.Add(new byte[2]);
        dataList.Add(BitConverter.GetBytes((ushort)statusRegister));
        dataList.Add(BitConverter.GetBytes((ushort)100));
        dataList.Add(new byte[2]);

        return dataList.SelectMany(x => x).ToArray();
    }

    private void SetRandomStatusRegister()
    {
        // Each flag flips with a 5% chance per frame, so the register drifts slowly rather than
        // changing wholesale.
        var random = new Random();
        var enumValues = Enum.GetValues<R27197>();
        foreach (var enumValue in enumValues)
        {
            if (random.NextDouble() < 0.05)
            {
                if (statusRegister.HasFlag(enumValue))
                {
                    statusRegister &= ~enumValue;
                }
                else
                {
                    statusRegister |= enumValue;
                }
            }
            else
            {
                // Outside the 5% case each flag keeps the state it already had.
                if (statusRegister.HasFlag(enumValue))
                {
                    statusRegister |= enumValue;
                }
                else
                {
                    statusRegister &= ~enumValue;
                }
            }
        }
    }

    public void Start()
    {
        fromMachineDataTimer = new Timer(UpdateFromMachineData, null, TimeSpan.Zero, TimeSpan.FromSeconds(1));
    }

    public void Stop()
    {
        // After Stop, frames arrive again only once Start is called and creates a new timer.
        fromMachineDataTimer?.Dispose();
    }
}
