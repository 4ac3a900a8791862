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
    private IMazakApiClient? apiClient;
    private readonly IHostApplicationLifetime appLifetime;
    private readonly IOptions<MazakApiAdapterOptions> options;
    private const string connectionSettingsKey = "connectionSettings";
    private readonly CompositeDisposable disposables = new CompositeDisposable();
    private CompositeDisposable? apiClientSubscriptions;

    public MazakApiController(SettingsService settingsService, MazakApiAdapterServer adapterServer,
        IHostApplicationLifetime appLifetime, IOptions<MazakApiAdapterOptions> options)
    {
        this.settingsService = settingsService;
        this.adapterServer = adapterServer;
        this.appLifetime = appLifetime;
        this.options = options;
        disposables.Add(this.adapterServer.PacketReceived.Subscribe(PacketReceived_OnNext));
        disposables.Add(this.adapterServer.Disconnected.Subscribe(Disconnected_OnNext));
    }

    private void SubscribeHeartbeatObservables()
    {
        if (apiClient is not null && apiClientSubscriptions is not null)
        {
            apiClientSubscriptions.Add(apiClient.HeartbeatMacroVariablesObservable.Subscribe(macroVariable =>
            {
                MazakPacket packet = new MazakPacket()
                {
                    Type = MazakPacketType.SET_MACRO_VARIABLE,
                    MacroVariable = macroVariable
                };
                adapterServer.SendPacket(packet);
            }));
            apiClientSubscriptions.Add(apiClient.HeartbeatToolDataObservable.Subscribe(toolData =>
            {
                MazakPacket packet = new MazakPacket()
                {
                    Type = MazakPacketType.HEARTBEAT_TOOL_DATA,
                    HeartbeatToolData = toolData
                };
                adapterServer.SendPacket(packet);
            }));
        }
    }

    private void ConnectionStatus_OnNext(MazakConnectionStatus status)
    {
        MazakPacket packet = new MazakPacket()
        {
            Type = MazakPacketType.STATUS,
            Status = new MazakStatus()
            {
                ConnectionStatus = status
            }
        };
        adapterServer.SendPacket(packet);
    }

    private async void Disconnected_OnNext(Unit a)
    {
        if (this.options.Value.IsShutdownAfterDisconnect)
        {
            await ShutdownAsync();
        }
    }

    private void PacketReceived_OnNext(MazakPacket packet)
    {
        MazakPacket? response = null;
        if (packet.RequestId is not null)
        {
            response = new MazakPacket()
            {
                RequestId = packet.RequestId
            };
        }
        
        if (packet.Type is MazakPacketType.CONNECT)
        {
            MazakResult connectResult = MazakResult.OK;
            if (this.apiClient is not null)
            {
                this.apiClient.Connect();
                if (this.apiClient.ConnectionStatus == MazakConnectionStatus.CONNECTED)
                {
                    MazakMachineInformation? machineInformation = this.apiClient.GetMachineInformation();
                    if (machineInformation is not null)
                    {
                        MazakPacket infoResponse = new MazakPacket()
                        {
                            Type = MazakPacketType.GET_MACHINE_INFORMATION,
                            MachineInformation = machineInformation,
                            Result = MazakResult.OK
                        };
                        this.adapterServer.SendPacket(infoResponse);
                    }
                }
            }
            else
            {
                connectResult = MazakResult.INCOMPLETE_DATA;
            }
            if (response is not null)
            {
                response.Type = MazakPacketType.RESULT;
                response.Result = connectResult;
            }
        }
        if (packet.Type is MazakPacketType.DISCONNECT)
        {
            this.apiClient?.Disconnect();
            if (response is not null)
            {
                response.Type = MazakPacketType.RESULT;
                response.Result = MazakResult.OK;
            }
        }
        if (packet.Type is MazakPacketType.SET_SETUP_INFO)
        {
            MazakResult setupInfoResult = MazakResult.OK;
            if (packet.SetupInfo is not null)
            {
                if (String.IsNullOrEmpty(packet.SetupInfo.HostName))
                {
                    setupInfoResult = MazakResult.INCOMPLETE_DATA;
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

                if (this.apiClient is not null && setupInfoResult != MazakResult.INCOMPLETE_DATA)
                {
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
                }
            }
            else
            {
                setupInfoResult = MazakResult.BAD_REQUEST;
            }
            
            if (response is not null)
            {
                response.Type = MazakPacketType.RESULT;
                response.Result = setupInfoResult;
            }
        }
        if (packet.Type is MazakPacketType.GET_SETUP_INFO)
        {
            if (response is not null)
            {
                response.Type = MazakPacketType.SET_SETUP_INFO;
                response.SetupInfo = this.settingsService.GetSettings<MazakSetupInfo>(connectionSettingsKey);
                response.Result = MazakResult.OK;
            }
        }
        if (packet.Type is MazakPacketType.SET_R_REGISTER)
        {
            MazakResult registerResult = MazakResult.OK;
            if (packet.RRegister is not null)
            {
                if (this.apiClient is not null)
                {
                    if (this.apiClient.ConnectionStatus != MazakConnectionStatus.CONNECTED)
                    {
                        registerResult = MazakResult.CANT_OPEN_CONNECTION;
                    }
                    else if (!this.apiClient.SetRRegister(packet.RRegister))
                    {
                        registerResult = MazakResult.NOT_CONFIGURED;
                    }
                }
                else
                {
                    registerResult = MazakResult.CANT_OPEN_CONNECTION;
                }
            }
            else
            {
                registerResult = MazakResult.BAD_REQUEST;
            }
            if (response is not null)
            {
                response.Type = MazakPacketType.RESULT;
                response.Result = registerResult;
            }
        }
        if (packet.Type is MazakPacketType.GET_R_REGISTER)
        {
            MazakResult registerResult = MazakResult.OK;
            if (packet.RRegisterRequest is not null)
            {
                if (this.apiClient is not null)
                {
                    if (this.apiClient.ConnectionStatus != MazakConnectionStatus.CONNECTED)
                    {
                        registerResult = MazakResult.CANT_OPEN_CONNECTION;
                    }
                    else if (response is not null)
                    {
                        response.RRegister = this.apiClient.GetRRegister(packet.RRegisterRequest);
                        if (response.RRegister is null)
                        {
                            registerResult = MazakResult.NOT_CONFIGURED;
                        }
                    }
                }
                else
                {
                    registerResult = MazakResult.CANT_OPEN_CONNECTION;
                }
            }
            else
            {
                registerResult = MazakResult.BAD_REQUEST;
            }
            if (response is not null)
            {
                response.Type = MazakPacketType.SET_R_REGISTER;
                response.Result = registerResult;
            }
        }
        if (packet.Type is MazakPacketType.SET_MACRO_VARIABLE)
        {
            MazakResult variableResult = MazakResult.OK;
            if (packet.MacroVariable is not null)
            {
                if (this.apiClient is not null)
                {
                    if (this.apiClient.ConnectionStatus != MazakConnectionStatus.CONNECTED)
                    {
                        variableResult = MazakResult.CANT_OPEN_CONNECTION;
                    }
                    else if (!this.apiClient.SetMacroVariable(packet.MacroVariable))
                    {
                        variableResult = MazakResult.NOT_CONFIGURED;
                    }
                }
                else
                {
                    variableResult = MazakResult.CANT_OPEN_CONNECTION;
                }
            }
            else
            {
                variableResult = MazakResult.BAD_REQUEST;
            }
            if (response is not null)
            {
                response.Type = MazakPacketType.RESULT;
                response.Result = variableResult;
            }
        }
        if (packet.Type is MazakPacketType.GET_MACRO_VARIABLE)
        {
            MazakResult variableResult = MazakResult.OK;
            if (packet.MacroVariableRequest is not null)
            {
                if (this.apiClient is not null)
                {
                    if (this.apiClient.ConnectionStatus != MazakConnectionStatus.CONNECTED)
                    {
                        variableResult = MazakResult.CANT_OPEN_CONNECTION;
                    }
                    else if (response is not null)
                    {
                        response.MacroVariable = this.apiClient.GetMacroVariable(packet.MacroVariableRequest);
                        if (response.MacroVariable is null)
                        {
                            variableResult = MazakResult.NOT_CONFIGURED;
                        }
                    }
                }
                else
                {
                    variableResult = MazakResult.CANT_OPEN_CONNECTION;
                }
            }
            else
            {
                variableResult = MazakResult.BAD_REQUEST;
            }
            if (response is not null)
            {
                response.Type = MazakPacketType.SET_MACRO_VARIABLE;
                response.Result = variableResult;
            }
        }
        if (packet.Type is MazakPacketType.GET_STATUS)
        {
            if (response is not null)
            {
                response.Type = MazakPacketType.STATUS;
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
                        ConnectionStatus = MazakConnectionStatus.DISCONNECTED,
                    };
                }
            }
        }
        if (packet.Type is MazakPacketType.GET_MACHINE_INFORMATION)
        {
            MazakResult machineResult = MazakResult.OK;
            if (this.apiClient is not null)
            {
                if (this.apiClient.ConnectionStatus != MazakConnectionStatus.CONNECTED)
                {
                    machineResult = MazakResult.CANT_OPEN_CONNECTION;
                }
                else if (response is not null)
                {
                    response.MachineInformation = this.apiClient.GetMachineInformation();
                    if (response.MachineInformation is null)
                    {
                        machineResult = MazakResult.NOT_CONFIGURED;
                    }
                }
            }
            else
            {
                machineResult = MazakResult.CANT_OPEN_CONNECTION;
            }
            if (response is not null)
            {
                response.Type = MazakPacketType.GET_MACHINE_INFORMATION;
                response.Result = machineResult;
            }
        }

        if (packet.Type is MazakPacketType.SHUTDOWN)
        {
            if (response is not null)
            {
                response.Type = MazakPacketType.RESULT;
                response.Result = MazakResult.OK;
            }

            this.ShutdownAsync().Wait();
        }
        
        if (packet.Type is MazakPacketType.CONFIGURE_HEARTBEAT)
        {
            MazakResult configureHeartbeatResult = MazakResult.OK;
            if (this.apiClient is not null)
            {
                if (this.apiClient.ConnectionStatus != MazakConnectionStatus.CONNECTED)
                {
                    configureHeartbeatResult = MazakResult.CANT_OPEN_CONNECTION;
                }
                else if (packet.HeartbeatSetup is not null)
                {
                    this.apiClient.ConfigureHeartbeat(packet.HeartbeatSetup);
                    SubscribeHeartbeatObservables();
                }
                else
                {
                    configureHeartbeatResult = MazakResult.BAD_REQUEST;
                }
            }
            else
            {
                configureHeartbeatResult = MazakResult.CANT_OPEN_CONNECTION;
            }

            if (response is not null)
            {
                response.Type = MazakPacketType.RESULT;
                response.Result = configureHeartbeatResult;
            }
        }
        
        if (packet.Type is MazakPacketType.HEARTBEAT_SET_ENABLED)
        {
            MazakResult heartbeatResult = MazakResult.OK;
            if (this.apiClient is not null)
            {
                if (this.apiClient.ConnectionStatus != MazakConnectionStatus.CONNECTED)
                {
                    heartbeatResult = MazakResult.CANT_OPEN_CONNECTION;
                }
                else if (!this.apiClient.IsHeartbeatConfigured)
                {
                    heartbeatResult = MazakResult.INCOMPLETE_DATA;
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
                heartbeatResult = MazakResult.CANT_OPEN_CONNECTION;
            }


            if (response is not null)
            {
                response.Type = MazakPacketType.RESULT;
                response.Result = heartbeatResult;
            }
        }
        
        if (response is not null)
        {
            this.adapterServer.SendPacket(response);
        }
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        return Task.Run(() =>
        {
            this.adapterServer.Start();
        });
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        return Task.Run(() =>
        {
            this.apiClient?.Disconnect();
            this.adapterServer.Stop();
        });
    }

    public async Task ShutdownAsync()
    {
        Console.WriteLine("Shutting down Mazak API adapter");
        await this.StopAsync(CancellationToken.None);
        this.appLifetime.StopApplication();
    }
    
    public void Dispose()
    {
        this.disposables.Dispose();
    }
}
