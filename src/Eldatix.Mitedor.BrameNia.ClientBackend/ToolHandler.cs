using System.Collections.Specialized;
using System.Linq;
using Eldatix.Mitedor.Common;
using Eldatix.Mitedor.Common.Collections;
using Eldatix.Mitedor.Common.Communication;
using Eldatix.Mitedor.Common.Logging;

namespace Eldatix.Mitedor.BrameNia.ClientBackend;

/// <summary>
/// Handles tools
/// Filters on given name filters at construction and adds tools from ConnectableDevices that has a name that starts with on of the given filters
/// </summary>
/// <typeparam name="T">Type deriving from ToolRepresentation</typeparam>
/// <typeparam name="TTool">Type of Tool</typeparam>
/// <typeparam name="TInformation">Type of ToolInformation</typeparam>
public class ToolHandler<T, TTool, TInformation>
    where T : ToolRepresentation<TTool, TInformation>, new()
    where TTool : Tooling.Tool
    where TInformation : ToolInformation, new()
{
    #region private immutable fields

    private readonly IServiceProvider serviceProvider;

    private readonly
        ObservableConcurrentDictionary<string, T>
        _tools = new();

    #endregion
    #region Public properties
    /// <summary>
    /// List of name filters that are used to filter what devices are introduced to the tool handler
    /// </summary>
    public List<string> NameFilters { get; }

    /// <summary>
    /// Prefix to append when tool name is set
    /// </summary>
    public string ToolNamePrefix { get; }

    /// <summary>
    /// ConnectableDevice handeler that takes care of the device representation
    /// </summary>
    public ConnectableDeviceHandler ConnectableDeviceHandler { get; } = new();

    /// <summary>
    /// Readonly database of tool representations connected to this tool handler
    /// </summary>
    public ReadOnlyObservableDictionary<string, T> Tools { get; }

    /// <summary>
    /// Function to determine whether or not a ConnectableDevice is to be considered a potential tool
    /// </summary>
    public Func<ConnectableDevice, Task<bool>> ExtraFilterFunction { get; set; } =
        _ => Task.FromResult(true);
    
    #endregion
    
    public ToolHandler(IServiceProvider serviceProvider, string toolNamePrefix, params string[] nameFilters)
    {
        this.serviceProvider = serviceProvider;
        ToolNamePrefix = toolNamePrefix;
        
        NameFilters = nameFilters.ToList();

        Tools = new ReadOnlyObservableDictionary<string, T>(_tools);

        ConnectableDeviceHandler.DevicesAvailable.CollectionChanged += DevicesAvailable_CollectionChanged;
    }

    /// <summary>
    /// Syncronizes tool representations based on provided tool information
    /// </summary>
    /// <param name="toolInformations">List of ToolInformation</param>
    internal void GetToolsFromToolInformations(IEnumerable<TInformation> toolInformations)
    {
        var toolTypeId = GetToolTypeId();
        var validatedInformations =
            toolInformations.Where(info =>
            {
                return info.ToolTypeId == toolTypeId;
            });

        foreach (var information in validatedInformations)
        {
            _tools.TryAdd(information.Id, CreateToolRepresentation(information));
        }
    }

    /// <summary>
    /// Removes all tool representations from ToolRepresentation list
    /// </summary>
    internal void ClearToolList()
    {
        _tools.Clear();
    }

    /// <summary>
    /// Returns ToolTypeId associated with defined tool type
    /// </summary>
    /// <returns></returns>
    private static Guid GetToolTypeId()
    {
        return Guid.Parse((string)typeof(TTool).
            GetField("ToolTypeIdString")!.
            GetRawConstantValue()!);
    }
    
    #region Setting event handling
    
    private readonly 
        HashSet<string> informationUpdatedEventHandlers = new();

    private async void DevicesAvailable_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        switch (e.Action)
        {
            case NotifyCollectionChangedAction.Add:
            {
                foreach (var pair in e.NewItems?.OfType<KeyValuePair<string, ConnectableDevice>>()??Array.Empty<KeyValuePair<string, ConnectableDevice>>())
                {
                    var connectableDevice = pair.Value;
                    
                    if (connectableDevice is null)
                        continue;
                    
                    if (informationUpdatedEventHandlers.Add(connectableDevice.Id))
                    {
                        //Add an event handler to monitor changes to ConnectableDevice
                        connectableDevice.InformationUpdated += ConnectableDevice_InformationUpdated;
                    }

                    await AddOrUpdateConnectableDeviceAsync(connectableDevice);
                }

                break;
            }
            case NotifyCollectionChangedAction.Remove:
            {
                foreach (var pair in e.OldItems?.OfType<KeyValuePair<string, ConnectableDevice>>()??Array.Empty<KeyValuePair<string,ConnectableDevice>>())
                {
                    var connectableDevice = pair.Value;
                    
                    if (connectableDevice is null)
                        continue;
                    
                    if (informationUpdatedEventHandlers.Remove(connectableDevice.Id))
                    {
                        connectableDevice.InformationUpdated -= ConnectableDevice_InformationUpdated;
                    }

                    if (_tools.TryGetValue(connectableDevice.Id, out var toolRepresentation))
                    {
                        //We keep the information and remove the device property from the tool
                        //representation. The device is saved in database via information
                        toolRepresentation.Device = null;
                        if (Log.CheckLogLevel(LogLevel.Verbose))
                        {
                            Log.Write(LogLevel.Verbose,
                                "Updated ToolRepresentation from ConnectableDevice: {0} ({1}). Set device to " +
                                "null",
                                connectableDevice.Name, connectableDevice.Id);
                        }
                    }
                }
                
                break;
            }
            case NotifyCollectionChangedAction.Reset:
                break;
        }
    }

    private async Task AddOrUpdateConnectableDeviceAsync(
        ConnectableDevice connectableDevice)
    {
        //Try add the tool representation if it has a name according to NameFilters or it already exists
        var isValid = _tools.ContainsKey(connectableDevice.Id)
                      || NameFilters.Count == 0
                      || NameFilters.Any(n => connectableDevice.Name?.StartsWith(n)??false);

        if (isValid)
            isValid = await ExtraFilterFunction.Invoke(connectableDevice);

        if (isValid)
        {
            //If this tool representation already exists we update its device, else create new
            if (_tools.TryGetValue(connectableDevice.Id, out var toolRepresentation))
            {
                toolRepresentation.Device = connectableDevice;
                if (Log.CheckLogLevel(LogLevel.Verbose))
                {
                    Log.Write(LogLevel.Verbose,
                        "Updated ToolRepresentation from ConnectableDevice: {0} ({1})",
                        connectableDevice.Name,
                        connectableDevice.Id);
                }

                if (NameFilters.Count != 0 &&
                    !NameFilters.Any(n => connectableDevice.Name?.StartsWith(n) ?? false) &&
                    _tools.TryRemove(connectableDevice.Id, out var removedTool) &&
                    Log.CheckLogLevel(LogLevel.Verbose))
                {
                    Log.Write(LogLevel.Verbose,
                        "Removed tool representation because of name change: {0}",
                        removedTool.Name);
                }
            }
            else
            {
                var newTool = CreateToolRepresentation(connectableDevice);
                if (_tools.TryAdd(connectableDevice.Id, newTool) &&
                    Log.CheckLogLevel(LogLevel.Verbose))
                {
                    Log.Write(LogLevel.Verbose,
                        "Added ToolRepresentation from ConnectableDevice: {0} ({1})",
                        connectableDevice.Name, connectableDevice.Id);
                }
            }
        }
    }

    private async void ConnectableDevice_InformationUpdated(object? sender, InformationUpdatedEventArgs e)
    {
        if (sender is ConnectableDevice connectableDevice)
            await AddOrUpdateConnectableDeviceAsync(connectableDevice);
    }
    
    #endregion
    #region Creators

    /// <summary>
    /// Creates a new tool representation based on ConnectableDevice
    /// </summary>
    /// <param name="connectableDevice">ConnectableDevice to be represented</param>
    /// <returns>New tool representation</returns>
    private T CreateToolRepresentation(ConnectableDevice connectableDevice)
    {
        var t = new T()
        {
            Device = connectableDevice, //Set the device
            Name = connectableDevice.Name,
            Information = new TInformation() //Create a new information
            {
                Id = connectableDevice.Id,
                ToolName = connectableDevice.Name,
                FirstDiscovered = DateTime.UtcNow,
                ToolTypeId = GetToolTypeId() //And set its type id
            },
            ToolNamePrefix = ToolNamePrefix
        };

        return t;
    }

    /// <summary>
    /// Creates a new tool representation based on ToolInformation
    /// </summary>
    /// <param name="information"></param>
    /// <returns></returns>
    private T CreateToolRepresentation(TInformation information)
    {
        var t = new T
        {
            Name = information.ToolName, 
            Information = information,
            ToolNamePrefix = ToolNamePrefix
        };
        return t;
    }

    #endregion
}
