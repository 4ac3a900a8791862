// Stands in for the Anybus NetBridge fieldbus bridge device (BridgeDevice) and the machine behind it (MachineSimulation):
//   dotnet run --project stubs/AnybusBridge -- --config <machine configuration .xml> [--address <IP address, default 127.0.0.1>]
// A Cpc1 machine whose host is that address (the page /machine) then connects through it.
using System.Net;
using AnybusBridge;
using Eldatix.Mitedor.BrameNia.Machine.Specification.Cpc1;

string? Option(string name) => args.SkipWhile(arg => arg != name).Skip(1).FirstOrDefault();

if (Option("--config") is not { } configurationPath)
{
    Console.Error.WriteLine("Usage: AnybusBridge --config <machine configuration .xml> [--address <IP address>]");
    return 1;
}

var configuration = MachineConfiguration.CreateFromXml(File.ReadAllText(configurationPath));
var address = Option("--address") is { } text ? IPAddress.Parse(text) : IPAddress.Loopback;
var output = TextWriter.Synchronized(Console.Out);
using var device = new BridgeDevice(address, new MachineSimulation(configuration, output), output);
device.Start();

var stopped = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stopped.TrySetResult(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => stopped.TrySetResult();
await stopped.Task;
return 0;
