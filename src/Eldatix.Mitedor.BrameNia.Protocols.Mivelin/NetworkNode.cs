using Eldatix.Mitedor.Common;
using Eldatix.Mitedor.Common.Logging;

namespace Eldatix.Mitedor.BrameNia.Protocols.Mivelin;

public class NetworkNode(NetworkClient client)
{
	public string? Name { get; set; }

	#region State

	public event EventHandler<ValueChangedEventArgs<NetworkNodeState>>? StateChanged;

	public NetworkNodeState State
	{
		get => _state;
		set
		{
			var oldState = _state;
			_state = value;

			if (oldState != value)
			{
				OnStateChanged(oldState, value);
			}
		}
	}

	protected virtual void OnStateChanged(NetworkNodeState oldState, NetworkNodeState newState)
	{
		StateChanged?.Invoke(this, new ValueChangedEventArgs<NetworkNodeState>(oldState, newState));
	}

	private NetworkNodeState _state;

	#endregion State

	/// <summary>
	/// Gets the address of the NetworkNode in the network node tree.
	/// </summary>
	public ushort NetworkAddress { get; set; }

	/// <summary>
	/// Gets a value indicating whether the IsRootNode.
	/// </summary>
	public bool IsRootNode { get; set; }

	/// <summary>
	/// Gets the client.
	/// </summary>
	public NetworkClient Client { get; } = client;

	public Guid DeviceGuid { get; set; }

	public DateTime LastPacketReceived { get; internal set; }
}
