using System;
using System.Linq;
using System.Collections.Generic;
using TORRELIO.Common;

namespace TORRELIO.AnybusNetBridge.Communication
{
	public abstract class LocalObjectBase<T> : ILocalObject where T : ILocalInstance
	{
		private const byte StaticInstanceId = 0x00;
		protected const byte StaticInstanceNumber = 0x00;

		#region Attributes of the "Static Instance" instance
		protected const byte ObjectAttributeRevision = 1;
		protected const byte ObjectAttributeNumberOfInstances = 2;
		#endregion

		private readonly List<T> instanceList = new List<T>();

		/// <summary>
		/// Gets the "abcc object number".
		/// </summary>
		/// <value>The ABCC object number.</value>
		public abstract byte ObjectId { get; }

		/// <summary>
		/// Gets the "object revision number", aka. "the revision of the ABCC object".
		/// </summary>
		/// <value>The object revision number.</value>
		public abstract byte Revision { get; }

		/// <summary>
		/// Gets the "number of instances" attribute of the "Static Instance" instance.
		/// </summary>
		/// <value>The number of instances.</value>
		public int NumberOfInstances
		{
			get
			{
				return this.instanceList.Count;
			}
		}

		public void RegisterInstance(T instance)
		{
			if (instance == null)
			{
				throw new ArgumentNullException("instance");
			}

			if (this.instanceList.Exists(item => { return item.InstanceId == instance.InstanceId; }))
			{
				throw new InvalidOperationException(
					string.Format("The instance #{0} has already been registered", instance.InstanceId));
			}

			// prohibits us from inserting more than 255 instances
			if (this.instanceList.Count >= byte.MaxValue)
			{
				throw new InvalidOperationException("Cannot add more than {0} instances.".Format(this.instanceList.Count));
			}

			this.instanceList.Add(instance);
		}

		public virtual CommandMessage OnCommandReceived(CommandMessage command)
		{
			if (command == null)
			{
				throw new ArgumentNullException("command");
			}

			if (!command.IsRequest)
			{
				throw new ArgumentException("A command must be a request.");
			}

			// we have two possible paths here; "static instance" attributes are handled
			// here, otherwise responsibility is transferred to the addressed instance
			if (command.Instance == StaticInstanceId)
			{
				bool isError = false;
				byte errorCode;
				if (command.CommandCode == CommandMessageStandardCommand.GetAttribute)
				{
					switch (command.Attribute)
					{
						case ObjectAttributeRevision:
							errorCode = this.Revision;
							break;
						case ObjectAttributeNumberOfInstances:
							errorCode = (byte)this.instanceList.Count;
							break;
						default:
							isError = true;
							errorCode = CommandMessageStandardErrorCode.UnsupportedAttribute;

							break;
					}
				}
				else
				{
					isError = true;
					errorCode = CommandMessageStandardErrorCode.UnsupportedCommand;
				}

				// this is basically the same as what the instance will return
				// if it cannot process it either, for whatever reason
				CommandMessage errorResponse = (CommandMessage)command.Clone();
				errorResponse.IsRequest = false;
				errorResponse.IsError = isError;
				errorResponse.MessageData.Add(errorCode);

				return errorResponse;
			}
			else
			{
				T instance = this.instanceList.Find(item => { return item.InstanceId == command.Instance; });
				if (instance == null)
				{
					CommandMessage noInstance = (CommandMessage)command.Clone();
					noInstance.IsRequest = false;
					noInstance.IsError = true;
					noInstance.MessageData.Add(CommandMessageStandardErrorCode.UnsupportedInstance);

					return noInstance;
				}

				return instance.OnCommandReceived(command);
			}
		}
	}
}
