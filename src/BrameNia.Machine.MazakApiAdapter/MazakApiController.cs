/*
 * Bridges a packet-based adapter server and a Mazak API client. The constructor subscribes to the
 * server's incoming packets and disconnect notices, and each packet is dispatched by its type to
 * the current API client, with a reply built only when the request carries a RequestId. A
 * ConnectionSetup packet replaces the API client, rebuilds the subscriptions tied to it and saves
 * the settings; most other commands need that client to exist and be connected. Connection-status
 * changes and heartbeat data are pushed to the server as unsolicited packets. As a hosted service
 * it starts and stops the server, and shutdown also stops the host application.
 */
using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Threading;
using System.Threading.Tasks;
using BrameNia.Machine.MazakApiAdapter.ApiClient;
using BrameNia.Machine.MazakApiAdapter.Settings;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Eldatix.Mitedor.BrameNia.Machine.MazakApiAdapter.Communication;

namespace BrameNia.Machine.MazakApiAdapter;

public class MazakApiController : IHostedService, IDisposable
{
    private readonly SettingsService settingsService;
    private readonly MazakApiAdapterServer adapterServer;
    /// <summary>
    /// Null until the first valid ConnectionSetup packet and replaced on each later one; before
    /// that, Connect reports InvalidConfiguration and most other commands report NotConnected.
    /// </summary>
    private IMazakApiClient? apiClient;
    private readonly IHostApplicationLifetime appLifetime;
    private readonly IOptions<MazakApiAdapterOptions> options;
    /// <summary>
    /// Key under which the setup info is saved and later read back for ConnectionSetupRequest.
    /// </summary>
    private const string connectionSettingsKey = "connectionSettings";
    /// <summary>
    /// Holds the server subscriptions and the current client subscription set, all released
    /// together in Dispose.
    /// </summary>
    private readonly CompositeDisposable disposables = new CompositeDisposable();
    /// <summary>
    /// Subscriptions bound to the current API client; the set is disposed and replaced whenever the
    /// client is replaced, so handlers from an earlier client stop forwarding.
    /// </summary>
    private CompositeDisposable? apiClientSubscriptions;
    /// <summary>
    /// Records which client subscription set already holds the heartbeat subscriptions, so repeated
    /// HeartbeatSetup packets for the same client do not subscribe twice.
    /// </summary>
    private CompositeDisposable? heartbeatSubscribedTo;

    public MazakApiController(SettingsService settingsService, MazakApiAdapterServer adapterServer,
        IHostApplicationLifetime appLifetime, IOptions<MazakApiAdapterOptions> options)
    {
        this.settingsService = settingsService;
        this.adapterServer = adapterServer;
        this.appLifetime = appLifetime;
        this.options = options;
        // Subscribed here, before StartAsync starts the server, so no packet or disconnect notice
        // arrives unhandled.
        disposables.Add(this.adapterServer.PacketReceived.Subscribe(PacketReceived_OnNext));
        disposables.Add(this.adapterServer.Disconnected.Subscribe(Disconnected_OnNext));
    }

    /// <summary>
    /// Subscribes once per client subscription set to the client's heartbeat macro-variable and
    /// tool-data streams, forwarding each item as its own packet with no RequestId; it does nothing
    /// without a client or set, or if this set was already subscribed.
    /// </summary>
    private void SubscribeHeartbeatObservables()
    {
        if (apiClient is not null && apiClientSubscriptions is not null && heartbeatSubscribedTo != apiClientSubscriptions)
        {
            // Marked before subscribing; when the client changes, a new set is created that
            // compares unequal here, so the next HeartbeatSetup subscribes again to the new
            // client.
            heartbeatSubscribedTo = apiClientSubscriptions;
            apiClientSubscriptions.Add(apiClient.HeartbeatMacroVariablesObservable.Subscribe(macroVariable =>
            {
                MazakPacket packet = new MazakPacket()
                {
                    Type = MazakPacketType.MacroVariable,
                    MacroVariable = macroVariable
                };
                adapterServer.SendPacket(packet);
            }));
            apiClientSubscriptions.Add(apiClient.HeartbeatToolDataObservable.Subscribe(toolData =>
            {
                MazakPacket packet = new MazakPacket()
                {
                    Type = MazakPacketType.HeartbeatToolData,
                    HeartbeatToolData = toolData
                };
                adapterServer.SendPacket(packet);
            }));
        }
    }

    /// <summary>
    /// Forwards each client connection-status change to the server as an unsolicited Status packet.
    /// </summary>
    private void ConnectionStatus_OnNext(MazakConnectionStatus status)
    {
        MazakPacket packet = new MazakPacket()
        {
            Type = MazakPacketType.Status,
            Status = new MazakStatus()
            {
                ConnectionStatus = status
            }
        };
        adapterServer.SendPacket(packet);
    }

    /// <summary>
    /// When IsShutdownAfterDisconnect is set, a server disconnect stops the server and the host;
    /// being async void, control returns to the observable at the first await.
    /// </summary>
    private async void Disconnected_OnNext(Unit a)
    {
        if (this.options.Value.IsShutdownAfterDisconnect)
        {
            await ShutdownAsync();
        }
    }

    /// <summary>
    /// Handles one incoming packet. Each type block writes Type and Result into one shared
    /// response, which exists only when the request has a RequestId, so packets without one are
    /// still acted on but get no reply. A packet has a single Type, so at most one block runs, and
    /// the send at the end delivers its reply.
    /// </summary>
    private void PacketReceived_OnNext(MazakPacket packet)
    {
        MazakPacket? response = null;
        // The reply echoes the RequestId so the requester can match it to its request.
        if (packet.RequestId is not null)
        {
            response = new MazakPacket()
            {
                RequestId = packet.RequestId
            };
        }
        
        if (packet.Type is MazakPacketType.Connect)
        {
            // The result only reflects whether a client exists; a connect attempt that does not
            // reach Connected still yields Success.
            MazakResult connectResult = MazakResult.Success;
            if (this.apiClient is not null)
            {
                this.apiClient.Connect();
                if (this.apiClient.ConnectionStatus == MazakConnectionStatus.Connected)
                {
                    // After a successful connect, the machine information goes out as a separate
                    // packet ahead of the result reply, which is sent at the end.
                    MazakMachineInformation? machineInformation = this.apiClient.GetMachineInformation();
                    if (machineInformation is not null)
                    {
                        MazakPacket infoResponse = new MazakPacket()
                        {
                            Type = MazakPacketType.MachineInformation,
                            MachineInformation = machineInformation,
                            Result = MazakResult.Success
                        };
                        this.adapterServer.SendPacket(infoResponse);
                    }
                }
            }
            else
            {
                connectResult = MazakResult.InvalidConfiguration;
            }
            if (response is not null)
            {
                response.Type = MazakPacketType.ResultResponse;
                response.Result = connectResult;
            }
        }
        if (packet.Type is MazakPacketType.Disconnect)
        {
            this.apiClient?.Disconnect();
            if (response is not null)
            {
                response.Type = MazakPacketType.ResultResponse;
                response.Result = MazakResult.Success;
            }
        }
        if (packet.Type is MazakPacketType.ConnectionSetup)
        {
            MazakResult setupInfoResult = MazakResult.Success;
            if (packet.SetupInfo is not null)
            {
                // An empty host name rejects the setup and leaves the current client and its
                // subscriptions unchanged.
                if (String.IsNullOrEmpty(packet.SetupInfo.HostName))
                {
                    setupInfoResult = MazakResult.InvalidConfiguration;
                } 
                else if (packet.SetupInfo.HostName == "mock.local")
                {
                    this.apiClient?.Disconnect();
                    this.apiClient = new MockMazakApiClient(); 
                }
                else
                {
                    this.apiClient?.Disconnect();
                    this.apiClient = new MazakApiClient();
                }

                if (this.apiClient is not null && setupInfoResult != MazakResult.InvalidConfiguration)
                {
                    // The old set is disposed and removed so the replaced client's status stream
                    // no longer reaches the server and disposables does not keep old sets.
                    if (this.apiClientSubscriptions is not null)
                    {
                        this.apiClientSubscriptions.Dispose();
                        this.disposables.Remove(this.apiClientSubscriptions);
                    }

                    this.apiClientSubscriptions = new CompositeDisposable();
                    this.disposables.Add(this.apiClientSubscriptions);
                    this.apiClientSubscriptions.Add(
                        this.apiClient.ConnectionStatusObservable.Subscribe(this.ConnectionStatus_OnNext));
                    this.apiClient.SetConnectionSettings(packet.SetupInfo);
                    // Saved only after validation, so ConnectionSetupRequest returns the last
                    // accepted setup.
                    this.settingsService.SaveSettings(connectionSettingsKey, packet.SetupInfo);
                }
            }
            else
            {
                // A ConnectionSetup packet without SetupInfo leaves the client unchanged and
                // reports InvalidPacket.
                setupInfoResult = MazakResult.InvalidPacket;
            }
            
            if (response is not null)
            {
                response.Type = MazakPacketType.ResultResponse;
                response.Result = setupInfoResult;
            }
        }
        if (packet.Type is MazakPacketType.ConnectionSetupRequest)
        {
            if (response is not null)
            {
                response.Type = MazakPacketType.ConnectionSetup;
                // Returns the saved settings, whereas StatusRequest returns the settings held by
                // the current client.
                response.SetupInfo = this.settingsService.GetSettings<MazakSetupInfo>(connectionSettingsKey);
                response.Result = MazakResult.Success;
            }
        }
        if (packet.Type is MazakPacketType.RRegister)
        {
            // Checks run in order: missing payload gives InvalidPacket, no client or not connected
            // gives NotConnected, and a false return from SetRRegister gives Error.
            MazakResult registerResult = MazakResult.Success;
            if (packet.RRegister is not null)
            {
                if (this.apiClient is not null)
                {
                    if (this.apiClient.ConnectionStatus != MazakConnectionStatus.Connected)
                    {
                        registerResult = MazakResult.NotConnected;
                    }
                    else if (!this.apiClient.SetRRegister(packet.RRegister))
                    {
                        registerResult = MazakResult.Error;
                    }
                }
                else
                {
                    registerResult = MazakResult.NotConnected;
                }
            }
            else
            {
                registerResult = MazakResult.InvalidPacket;
            }
            if (response is not null)
            {
                response.Type = MazakPacketType.ResultResponse;
                response.Result = registerResult;
            }
        }
        if (packet.Type is MazakPacketType.RRegisterRequest)
        {
            MazakResult registerResult = MazakResult.Success;
            // A read without a RequestId never calls the client, since there is no response to
            // hold the value.
            if (packet.RRegisterRequest is not null)
            {
                if (this.apiClient is not null)
                {
                    if (this.apiClient.ConnectionStatus != MazakConnectionStatus.Connected)
                    {
                        registerResult = MazakResult.NotConnected;
                    }
                    else if (response is not null)
                    {
                        response.RRegister = this.apiClient.GetRRegister(packet.RRegisterRequest);
                        if (response.RRegister is null)
                        {
                            registerResult = MazakResult.Error;
                        }
                    }
                }
                else
                {
                    registerResult = MazakResult.NotConnected;
                }
            }
            else
            {
                registerResult = MazakResult.InvalidPacket;
            }
            if (response is not null)
            {
                // The reply carries the read value as an RRegister packet; a null read maps to
                // Error.
                response.Type = MazakPacketType.RRegister;
                response.Result = registerResult;
            }
        }
        if (packet.Type is MazakPacketType.MacroVariable)
        {
            // Same check order as the R register write: InvalidPacket, then NotConnected, then
            // Error when SetMacroVariable returns false.
            MazakResult variableResult = MazakResult.Success;
            if (packet.MacroVariable is not null)
            {
                if (this.apiClient is not null)
                {
                    if (this.apiClient.ConnectionStatus != MazakConnectionStatus.Connected)
                    {
                        variableResult = MazakResult.NotConnected;
                    }
                    else if (!this.apiClient.SetMacroVariable(packet.MacroVariable))
                    {
                        variableResult = MazakResult.Error;
                    }
                }
                else
                {
                    variableResult = MazakResult.NotConnected;
                }
            }
            else
            {
                variableResult = MazakResult.InvalidPacket;
            }
            if (response is not null)
            {
                response.Type = MazakPacketType.ResultResponse;
                response.Result = variableResult;
            }
        }
        if (packet.Type is MazakPacketType.MacroVariableRequest)
        {
            MazakResult variableResult = MazakResult.Success;
            if (packet.MacroVariableRequest is not null)
            {
                if (this.apiClient is not null)
                {
                    if (this.apiClient.ConnectionStatus != MazakConnectionStatus.Connected)
                    {
                        variableResult = MazakResult.NotConnected;
                    }
                    else if (response is not null)
                    {
                        // As with R registers, the value is only read when a response exists, and
                        // null from the client becomes Error.
                        response.MacroVariable = this.apiClient.GetMacroVariable(packet.MacroVariableRequest);
                        if (response.MacroVariable is null)
                        {
                            variableResult = MazakResult.Error;
                        }
                    }
                }
                else
                {
                    variableResult = MazakResult.NotConnected;
                }
            }
            else
            {
                variableResult = MazakResult.InvalidPacket;
            }
            if (response is not null)
            {
                response.Type = MazakPacketType.MacroVariable;
                response.Result = variableResult;
            }
        }
        if (packet.Type is MazakPacketType.StatusRequest)
        {
            if (response is not null)
            {
                // No Result is set for a status reply; without a client it reports Disconnected
                // and carries no SetupInfo.
                response.Type = MazakPacketType.Status;
                if (this.apiClient is not null)
                {
                    response.Status = new MazakStatus()
                    {
                        ConnectionStatus = apiClient.ConnectionStatus
                    };
                    response.SetupInfo = this.apiClient.GetConnectionSettings();
                }
                else
                {
                    response.Status = new MazakStatus()
                    {
                        ConnectionStatus = MazakConnectionStatus.Disconnected,
                    };
                }
            }
        }
        // Unlike Connect, this request needs an established connection and reports Error when the
        // client returns no information.
        if (packet.Type is MazakPacketType.MachineInformation)
        {
            MazakResult machineResult = MazakResult.Success;
            if (this.apiClient is not null)
            {
                if (this.apiClient.ConnectionStatus != MazakConnectionStatus.Connected)
                {
                    machineResult = MazakResult.NotConnected;
                }
                else if (response is not null)
                {
                    response.MachineInformation = this.apiClient.GetMachineInformation();
                    if (response.MachineInformation is null)
                    {
                        machineResult = MazakResult.Error;
                    }
                }
            }
            else
            {
                machineResult = MazakResult.NotConnected;
            }
            if (response is not null)
            {
                response.Type = MazakPacketType.MachineInformation;
                response.Result = machineResult;
            }
        }

        if (packet.Type is MazakPacketType.Shutdown)
        {
            // The reply fields are set first; ShutdownAsync is then waited on synchronously, so
            // this handler continues only after the client is disconnected, the server stopped and
            // the host stop requested.
            if (response is not null)
            {
                response.Type = MazakPacketType.ResultResponse;
                response.Result = MazakResult.Success;
            }

            this.ShutdownAsync().Wait();
        }
        
        if (packet.Type is MazakPacketType.HeartbeatSetup)
        {
            // Configuring needs a connected client; SubscribeHeartbeatObservables then subscribes
            // to the heartbeat streams only once per client, while each setup still reconfigures.
            MazakResult configureHeartbeatResult = MazakResult.Success;
            if (this.apiClient is not null)
            {
                if (this.apiClient.ConnectionStatus != MazakConnectionStatus.Connected)
                {
                    configureHeartbeatResult = MazakResult.NotConnected;
                }
                else if (packet.HeartbeatSetup is not null)
                {
                    this.apiClient.ConfigureHeartbeat(packet.HeartbeatSetup);
                    SubscribeHeartbeatObservables();
                }
                else
                {
                    configureHeartbeatResult = MazakResult.InvalidPacket;
                }
            }
            else
            {
                configureHeartbeatResult = MazakResult.NotConnected;
            }

            if (response is not null)
            {
                response.Type = MazakPacketType.ResultResponse;
                response.Result = configureHeartbeatResult;
            }
        }
        
        if (packet.Type is MazakPacketType.HeartbeatStart)
        {
            // Starting needs a connected client and a configured heartbeat; a heartbeat that is
            // already running is left alone and still reports Success.
            MazakResult heartbeatResult = MazakResult.Success;
            if (this.apiClient is not null)
            {
                if (this.apiClient.ConnectionStatus != MazakConnectionStatus.Connected)
                {
                    heartbeatResult = MazakResult.NotConnected;
                }
                else if (!this.apiClient.IsHeartbeatConfigured)
                {
                    heartbeatResult = MazakResult.InvalidConfiguration;
                }
                else
                {
                    if (!this.apiClient.IsHeartbeatEnabled)
                    {
                        this.apiClient.StartHeartbeat();
                    }
                }
            }
            else
            {
                heartbeatResult = MazakResult.NotConnected;
            }


            if (response is not null)
            {
                response.Type = MazakPacketType.ResultResponse;
                response.Result = heartbeatResult;
            }
        }
        
        // One reply per request, sent only when the request carried a RequestId.
        if (response is not null)
        {
            this.adapterServer.SendPacket(response);
        }
    }

    /// <summary>
    /// Starts the server on a thread-pool thread; the cancellation token is not used.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken)
    {
        return Task.Run(() =>
        {
            this.adapterServer.Start();
        });
    }

    /// <summary>
    /// Disconnects the API client before stopping the server.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken)
    {
        return Task.Run(() =>
        {
            this.apiClient?.Disconnect();
            this.adapterServer.Stop();
        });
    }

    /// <summary>
    /// Used by the Shutdown packet and the disconnect handler; after StopApplication the host stops
    /// its hosted services, which calls StopAsync again, so Disconnect and Stop run a second time.
    /// </summary>
    public async Task ShutdownAsync()
    {
        Console.WriteLine("Shutting down Mazak API adapter");
        await this.StopAsync(CancellationToken.None);
        this.appLifetime.StopApplication();
    }
    
    /// <summary>
    /// Releases the server subscriptions and the current client subscription set; it does not
    /// disconnect the client.
    /// </summary>
    public void Dispose()
    {
        this.disposables.Dispose();
    }
}
