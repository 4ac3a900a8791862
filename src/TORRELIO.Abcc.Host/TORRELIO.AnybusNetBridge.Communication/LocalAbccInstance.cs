/*
 * Serves instance 1 of the ABCC object locally. Its only writable data is the ABCC state, which a
 * remote SetAttribute on attribute 1 sets when it carries exactly one byte. Every other command or
 * attribute is answered with an error response built from a clone of the request. UpdateState
 * fills the same property from the remote bridge, and both paths raise AbccStateChanged only when
 * the value actually changes.
 */
using System;

namespace TORRELIO.AnybusNetBridge.Communication
{
	/// <summary>
	/// The local counterpart of the class AbccInstance.
	/// </summary>
	/// <seealso cref="ILocalInstance" />
	public class LocalAbccInstance : ILocalInstance
	{
		const byte InstanceIdOne = 1;

		#region Attributes of the "ABCC Object Instance 1"
		protected const byte InstanceAttributeAbccState = 1;
		#endregion

		private AbccState state;

		public byte InstanceId
		{
			get
			{
				return InstanceIdOne;
			}
		}

		public AbccState AbccState
		{
			get
			{
				return this.state;
			}
			private set
			{
				// Assigning the current value again raises no event.
				if (this.state != value)
				{
					this.state = value;
					OnAbccStateChanged(EventArgs.Empty);
				}
			}
		}

		public event EventHandler<EventArgs> AbccStateChanged;
		protected void OnAbccStateChanged(EventArgs e)
		{
			var stateEvent = AbccStateChanged;
			if (stateEvent != null)
			{
				stateEvent(this, e);
			}
		}

		public CommandMessage OnCommandReceived(CommandMessage command)
		{
			if (command == null)
			{
				throw new ArgumentNullException("command");
			}

			if (!command.IsRequest)
			{
				throw new ArgumentException("A command must be a request.");
			}

			byte? errorCode = null;
			switch (command.CommandCode)
			{
				case CommandMessageStandardCommand.SetAttribute:
					{
						switch (command.Attribute)
						{
							case InstanceAttributeAbccState:
								// The state attribute needs exactly one data byte; zero bytes
								// gives NotEnoughData and two or more give TooMuchData, leaving
								// the state unchanged.
								if (command.DataSize < 1)
								{
									errorCode = CommandMessageStandardErrorCode.NotEnoughData;
								}
								else if (command.DataSize > 1)
								{
									errorCode = CommandMessageStandardErrorCode.TooMuchData;
								}
								else
								{
									this.AbccState = (AbccState)command.MessageData[0];
								}

								break;
							default:
								errorCode = CommandMessageStandardErrorCode.UnsupportedAttribute;
								break;
						}

						break;
					}
				default:
					errorCode = CommandMessageStandardErrorCode.UnsupportedCommand;
					break;
			}

			// The clone keeps the request's addressing and source ID. On success no data is added,
			// so the reply is a bare acknowledgement.
			CommandMessage response = (CommandMessage)command.Clone();
			response.IsRequest = false;
			response.IsError = errorCode.HasValue;

			if (errorCode.HasValue)
			{
				response.MessageData.Add(errorCode.Value);
			}

			return response;
		}

		/// <summary>
		/// Queries the bridge module for the state of the mounted fieldbus module and updates
		/// <see cref="AbccState"/> accordingly.
		/// </summary>
		public void UpdateState(RemoteBridge remoteBridge)
		{
			if (remoteBridge == null)
			{
				throw new ArgumentNullException("remoteBridge");
			}

			this.AbccState = (AbccState)remoteBridge.GetMountedModuleState();
		}
	}
}
