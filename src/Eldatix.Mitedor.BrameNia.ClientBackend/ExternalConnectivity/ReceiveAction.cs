/*
 * Wraps an incoming observable stream of ReceiveActionData as a receivable external function.
 * SetReceiveAction subscribes to the source, and OnReceived caches the latest data and republishes
 * it on ReceivedActionObservable only while the function is supported and enabled.
 * UpdatedObservable signals every receipt and every change of the enabled or service-enabled
 * flags. Being enabled requires both the caller flag and the service flag, and only one source
 * subscription is live at a time.
 */
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Abstractions;
using System;
using System.Reactive;
using System.Reactive.Linq;

#nullable enable

namespace Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity
{
	public class ReceiveAction<T> : IReceiveActionFunction, IExternalFunction, ICanSetEnabled
	{
		private bool isServiceEnabled = true;
		private readonly bool isSupported;
		private readonly Func<bool>? isSupportedFunction;
		private bool? isEnabled;
		private IDisposable? receiveActionSubscription;
		private readonly System.Reactive.Subjects.Subject<ReceiveActionData<T>> receivedActionSubject = new();
		private readonly System.Reactive.Subjects.Subject<Unit> updatedSubject = new();

		public ReceiveAction(
			bool isSupported,
			string? name = null,
			IObservable<ReceiveActionData<T>>? receiveAction = null,
			bool? isEnabled = true)
		{
			this.isSupported = isSupported;
			this.Name = name;
			this.isEnabled = isEnabled;
			// Subscribing comes last because a source may emit during Subscribe, and OnReceived
			// already reads IsSupported and IsEnabled.
			this.SetReceiveAction(receiveAction);
		}

		public ReceiveAction(
			Func<bool>? isSupportedFunction,
			string? name = null,
			IObservable<ReceiveActionData<T>>? receiveAction = null,
			bool? isEnabled = true)
		{
			this.isSupportedFunction = isSupportedFunction;
			this.Name = name;
			this.isEnabled = isEnabled;
			this.SetReceiveAction(receiveAction);
		}

		/// <inheritdoc />
		public bool IsSupported => this.isSupportedFunction?.Invoke() ?? this.isSupported;

		/// <inheritdoc />
		public string Name { get; }

		/// <inheritdoc />
		public string? Id => this.Name;

		/// <inheritdoc />
		public ExternalFunctionClassification Classification =>
			ExternalFunctionClassification.Receive;

		/// <inheritdoc />
		public bool IsEnabled
		{
			// A null isEnabled counts as disabled, the same as false.
			get => (this.isEnabled is not null and not false) && this.isServiceEnabled;
			set
			{
				this.isEnabled = value;
				this.updatedSubject.OnNext(Unit.Default);
			}
		}

		/// <inheritdoc />
		bool ICanSetEnabled.IsServiceEnabled
		{
			get => this.isServiceEnabled;
			set
			{
				this.isServiceEnabled = value;
				this.updatedSubject.OnNext(Unit.Default);
			}
		}

		public DateTime? LastReceived => this.ReceivedActionData?.Timestamp;

		public T? ReceivedValue { get; private set; }

		public ReceiveActionData<T>? ReceivedActionData { get; private set; }
		
		public Type ReceiveActionType => typeof(T);

		public int? ChannelIndex => this.ReceivedActionData?.ChannelIndex;
		
		public IObservable<ReceiveActionData<T>> ReceivedActionObservable =>
			this.receivedActionSubject.AsObservable();

		/// <inheritdoc />
		public IObservable<Unit> UpdatedObservable => this.updatedSubject;

		public void SetReceiveAction(IObservable<ReceiveActionData<T>?>? receiveAction)
		{
			// Disposing the previous subscription keeps a single source; passing null just
			// detaches.
			this.receiveActionSubscription?.Dispose();
			this.receiveActionSubscription = receiveAction?.Subscribe(this.OnReceived);
		}

		private void OnReceived(ReceiveActionData<T>? value)
		{
			// Cached even when disabled; a null notification clears ReceivedActionData, and with
			// it LastReceived and ChannelIndex, yet ReceivedValue keeps its last value.
			this.ReceivedActionData = value;
			if (value != null) this.ReceivedValue = value.Data;
			if (this.IsSupported && this.IsEnabled)
			{
				this.receivedActionSubject.OnNext(value!);
			}
			// Fires whether or not the value was forwarded.
			this.updatedSubject.OnNext(Unit.Default);
		}
	}
}
