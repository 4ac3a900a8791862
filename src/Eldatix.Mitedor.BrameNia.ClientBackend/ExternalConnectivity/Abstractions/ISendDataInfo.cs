/*
 * Describes one outgoing data item: support flag, name, CLR type, update signal, last send time
 * and an optional settable minimum interval between updates.
 */
using System;
using System.Reactive;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Abstractions;

public interface ISendDataInfo
{
    bool IsSupported { get; }
    string Name { get; }
    Type DataType { get; }
    IObservable<Unit> UpdatedObservable { get; }
    DateTime? LastSent { get; }
    TimeSpan? MinimumPeriodBetweenUpdate { get; set; }
}
