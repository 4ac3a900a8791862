/*
 * Defines a packet link to a Mazak API adapter. A caller starts it, sends packets, receives
 * incoming packets through an observable and stops it. Connection status is exposed as a property,
 * as a change event, and as an observable built from that event.
 */
using Eldatix.Mitedor.Common;
using Eldatix.Mitedor.BrameNia.Machine.MazakApiAdapter.Communication;
using System;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Pelvavel.Api;

public interface IMazakApiAdapterCommunication
{
    IObservable<MazakPacket> PacketReceived { get; }
    Task<MazakConnectionStatus> StartAsync(CancellationToken cancellationToken = default);
    Task StopAsync();
    Task SendPacketAsync(MazakPacket packet, CancellationToken cancellationToken = default);
    MazakConnectionStatus ConnectionStatus { get; }
    event EventHandler<ValueChangedEventArgs<MazakConnectionStatus>>? ConnectionStatusChanged;
    /// <summary>
    /// Each subscription attaches its own handler to ConnectionStatusChanged and detaches it on
    /// dispose; it emits only later changes, not the current status.
    /// </summary>
    public IObservable<MazakConnectionStatus> ConnectionStatusObservable => Observable.FromEventPattern<ValueChangedEventArgs<MazakConnectionStatus>>(h => ConnectionStatusChanged += h, h => ConnectionStatusChanged -= h).Select(e => e.EventArgs.NewValue);
}
