/*
 * Wraps received data with a per-instance Id, an optional channel index, a timestamp and a
 * cancellation token, plus a list of tasks tied to the data. The two-parameter variant adds a list
 * of tasks that yield ActionReturnValue results.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Abstractions;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity
{
	public class ReceiveActionData<T,TReturn> : ReceiveActionData<T>
	{
		/// <summary>
		/// This hides the base Tasks, so code holding the object as ReceiveActionData&lt;T&gt;
		/// reaches the separate untyped list instead.
		/// </summary>
		public List<Task<ActionReturnValue<TReturn>>> Tasks{get;} = new();

		/// <inheritdoc />
		public ReceiveActionData(T data, int? channelIndex = default, DateTime? timestamp = default, CancellationToken cancellationToken = default) : base(data, channelIndex, timestamp, cancellationToken)
		{
		}
	}
	
	
	public class ReceiveActionData<T>
	{
		public Guid Id { get; } = Guid.NewGuid();

		public List<Task> Tasks { get; } = new();
		
		public ReceiveActionData(T data, int? channelIndex = default, DateTime? timestamp = default, CancellationToken cancellationToken = default)
		{
			this.Data = data;
			this.ChannelIndex = channelIndex;
			// A missing timestamp becomes the UTC time of construction, so Timestamp is never null
			// after construction.
			this.Timestamp = timestamp ?? DateTime.UtcNow;
			this.CancellationToken = cancellationToken;
		}

		public T Data { get; }

		/// <summary>
        /// Index of connection (channel) that this data comes from
        /// </summary>
		public int? ChannelIndex { get; }

		public DateTime? Timestamp { get; }

		/// <summary>
		/// The constructor always stores a token (default gives an empty one), so this is never
		/// null despite its type.
		/// </summary>
		public CancellationToken? CancellationToken { get; }
    }
}
