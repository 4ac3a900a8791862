// Stand-in for the connection class of the Mazak vendor library ymzAPICore (not served by any registry): only the
// members that the Mazak API adapter calls. No machine is reached: each host's R registers and macro variables
// live in this process, so values written are read back, and the heartbeat reports the monitored blocks that changed.
using System.Collections.Concurrent;

namespace ymzAPICore;

public class YmzApi
{
    private class Machine
    {
        public readonly short[] RRegisters = new short[ushort.MaxValue + 1];
        public readonly ConcurrentDictionary<(ushort head, short address), double> MacroVariables = new();
        public string SerialNumber = string.Empty;
        public bool IsInchSystem;
    }

    private static readonly ConcurrentDictionary<string, Machine> machines = new();
    private readonly List<(ushort head, short start, short end)> monitoredMacroVariables = new();
    private readonly Dictionary<(ushort head, short start, short end), YmzMacroVariableBlock> lastMacroVariables = new();
    private Machine? machine;
    private Timer? heartbeatTimer;

    public bool Connect(string hostName, int port)
    {
        if (string.IsNullOrEmpty(hostName))
        {
            return false;
        }
        machine = machines.GetOrAdd($"{hostName}:{port}", _ => new Machine());
        return true;
    }

    public void Disconnect()
    {
        StopHeartbeat();
        machine = null;
    }

    public string? ReadSerialNumber() => machine?.SerialNumber;

    public bool? ReadIsInchSystem() => machine?.IsInchSystem;

    public short[]? ReadRRegisters(int startAddress, int endAddress)
    {
        if (machine is null || startAddress < 0 || endAddress < startAddress || endAddress >= machine.RRegisters.Length)
        {
            return null;
        }
        return machine.RRegisters[startAddress..(endAddress + 1)];
    }

    public bool WriteRRegisters(int startAddress, short[] values)
    {
        if (machine is null || startAddress < 0 || startAddress + values.Length > machine.RRegisters.Length)
        {
            return false;
        }
        values.CopyTo(machine.RRegisters, startAddress);
        return true;
    }

    public YmzMacroVariableBlock? ReadMacroVariables(ushort machineHead, short blockStart, short blockEnd)
    {
        if (machine is null || blockEnd < blockStart)
        {
            return null;
        }
        Machine current = machine;
        return new YmzMacroVariableBlock
        {
            MachineHead = machineHead,
            BlockStart = blockStart,
            BlockEnd = blockEnd,
            Values = Enumerable.Range(blockStart, blockEnd - blockStart + 1)
                .Select(address => current.MacroVariables.GetValueOrDefault((machineHead, (short)address)))
                .ToArray()
        };
    }

    public bool WriteMacroVariables(YmzMacroVariableBlock block)
    {
        if (machine is null)
        {
            return false;
        }
        for (int i = 0; i < block.Values.Length; i++)
        {
            machine.MacroVariables[(block.MachineHead, (short)(block.BlockStart + i))] = block.Values[i];
        }
        return true;
    }

    /// <summary>Sets the macro variable blocks that the heartbeat monitors.</summary>
    public void SetupMonitorMacroVars(IEnumerable<(ushort machineHead, short blockStart, short blockEnd)> blocks)
    {
        monitoredMacroVariables.Clear();
        monitoredMacroVariables.AddRange(blocks);
    }

    /// <summary>Every interval, hands the monitored blocks that changed (all of them on the first run) to the handler.</summary>
    public void StartHeartbeat(ymzHeartbeatEventHandler handler, int interval)
    {
        StopHeartbeat();
        lastMacroVariables.Clear();
        heartbeatTimer = new Timer(_ =>
        {
            foreach (var monitored in monitoredMacroVariables.ToArray())
            {
                YmzMacroVariableBlock? current = ReadMacroVariables(monitored.head, monitored.start, monitored.end);
                bool firstRun = !lastMacroVariables.TryGetValue(monitored, out YmzMacroVariableBlock? previous);
                if (current is not null && (firstRun || !previous!.Values.SequenceEqual(current.Values)))
                {
                    lastMacroVariables[monitored] = current;
                    handler.HandleMacroVariableBlock(previous!, current, firstRun);
                }
            }
        }, null, interval, interval);
    }

    private void StopHeartbeat()
    {
        heartbeatTimer?.Dispose();
        heartbeatTimer = null;
    }
}
