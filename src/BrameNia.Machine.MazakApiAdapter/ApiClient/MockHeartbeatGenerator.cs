/*
 * Produces simulated heartbeat data for the monitored macro variable blocks of a heartbeat setup.
 * The constructor sets every monitored address to 0.0 in one dictionary. Each call to Generate
 * fills eleven consecutive addresses, starting at the lowest one, with random values. It then
 * emits one MazakMacroVariable per monitored request through MacroVariablesUpdated.
 */
using System;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Eldatix.Mitedor.BrameNia.Machine.MazakApiAdapter.Communication;

namespace BrameNia.Machine.MazakApiAdapter.ApiClient
{
    internal class MockHeartbeatGenerator
    {
        private readonly MazakHeartbeatSetup heartbeatSetup;
        readonly Subject<MazakMacroVariable> macroVariablesUpdatedSubject = new Subject<MazakMacroVariable>();
        public IObservable<MazakMacroVariable> MacroVariablesUpdated =>
            macroVariablesUpdatedSubject.AsObservable();

        /// <summary>
        /// Keyed by address only: overlapping ranges, even on different machine heads, share one
        /// value. Stays null when the setup lists no macro variables.
        /// </summary>
        readonly System.Collections.Generic.Dictionary<short, double> macroVariables;

        public MockHeartbeatGenerator(MazakHeartbeatSetup heartbeatSetup)
        {
            this.heartbeatSetup = heartbeatSetup ?? throw new ArgumentNullException(nameof(heartbeatSetup));
            if (heartbeatSetup.MonitoredMacroVariables != null)
            {
                macroVariables = new System.Collections.Generic.Dictionary<short, double>();
                foreach (var macroVariableRequest in heartbeatSetup.MonitoredMacroVariables)
                {
                    // A request without bounds covers addresses 1 to 12, the same defaults
                    // MazakApiClient registers with the API.
                    for(short macroAddress=macroVariableRequest.BlockStart??1;
                        macroAddress<=(macroVariableRequest.BlockEnd ?? 12);
                        macroAddress++)
                    {
                        macroVariables[macroAddress] = 0.0;
                    }
                }
            }
        }

        public void Generate()
        {
            if (heartbeatSetup.MonitoredMacroVariables != null && macroVariables.Count > 0)
            {
                // Values are laid out relative to the lowest address. With lowest 100, macroStart
                // is 99: address 100 gets 0–2, 101 gets 0–999, 102 gets 0–99, 103 to 109 get
                // doubles below 1000, and 110 gets 0–999. Address 111, or 12 in the default block,
                // keeps its value.
                var macroStart = macroVariables.Keys.Min() - 1;
                // A new Random on every call.
                Random random = new Random();
                macroVariables[(short)(macroStart + 1)] = random.Next(3);
                macroVariables[(short)(macroStart + 2)] = random.Next(1000);
                macroVariables[(short)(macroStart + 3)] = random.Next(100);
                macroVariables[(short)(macroStart + 11)] = random.Next(1000);
                for (int macroAddress = macroStart + 4; macroAddress <= macroStart + 10; macroAddress++)
                {
                    macroVariables[(short)(macroAddress)] = random.NextDouble()*1000;
                }
                // Each request gets its own block in address order, so subscribers see the same
                // ranges they asked for.
                foreach (var macroVariableRequest in heartbeatSetup.MonitoredMacroVariables)
                {
                    System.Collections.Generic.List<double> macroValues = new System.Collections.Generic.List<double>();
                    for (short macroAddress = macroVariableRequest.BlockStart ?? 1;
                        macroAddress <= (macroVariableRequest.BlockEnd ?? 12);
                        macroAddress++)
                    {
                        if (macroVariables.TryGetValue(macroAddress, out var value))
                        {
                            macroValues.Add(value);
                        }
                        else
                        {
                            // Addresses without an entry are reported as 0.0, so the array length
                            // always matches the requested range.
                            macroValues.Add(0.0);
                        }
                    }
                    // Subscribers are called here, on the thread that called Generate.
                    macroVariablesUpdatedSubject.OnNext(new MazakMacroVariable
                    {
                        BlockStart = macroVariableRequest.BlockStart,
                        BlockEnd = macroVariableRequest.BlockEnd,
                        MachineHead = macroVariableRequest.MachineHead,
                        Variables = macroValues.ToArray()
                    });
                }
            }
        }
    }
}
