/*
 * Wraps an observable stream of ReceiveActionData that carries a return type as a receivable
 * external function. It caches each notification's data, channel and timestamp, and forwards the
 * notification on ReceivedActionObservable only while the function is supported and enabled. Being
 * enabled needs both the caller flag and the service flag; changing either, or receiving anything,
 * pushes a signal on UpdatedObservable. SetReceiveAction replaces the single live source
 * subscription.
 */
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Abstractions;
using System;
using System.Reactive;
using System.Reactive.Linq;

#nullable enable

namespace Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity
{
	public class ReceiveFunction<T, TReturn> : IReceiveActionFunction, IExternalFunction, ICanSetEnabled
	{
		private bool isServiceEnabled = true;
		private readonly bool isSupported;
		private readonly Func<bool>? isSupportedFunction;
		private bool? isEnabled;
		private IDisposable? receiveActionSubscription;
		private readonly System.Reactive.Subjects.Subject<ReceiveActionData<T, TReturn>> receivedActionSubject = new();
		private readonly System.Reactive.Subjects.Subject<Unit> updatedSubject = new();

		public ReceiveFunction(
			bool isSupported,
			string? name = null,
			IObservable<ReceiveActionData<T, TReturn>?>? receiveAction = null,
			bool? isEnabled = true)
		{
			this.isSupported = isSupported;
			this.Name = name;
			this.isEnabled = isEnabled;
			// Called last, since the source may emit while subscribing and OnReceived reads the
			// fields set above.
			this.SetReceiveAction(receiveAction);
		}

		public ReceiveFunction(
			Func<bool>? isSupportedFunction,
			string? name = null,
			IObservable<ReceiveActionData<T, TReturn>?>? receiveAction = null,
			bool? isEnabled = true)
		{
			// With this constructor the isSupported field stays false, so a null function makes
			// IsSupported false.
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
			// True only when isEnabled is exactly true and the service has not been disabled; null
			// reads as disabled.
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

		public DateTime? LastReceived { get; private set; }

		public T? ReceivedValue { get; private set; }

		public Type ReceiveActionType => typeof(T);

		public int? ChannelIndex { get; private set; }

		public IObservable<ReceiveActionData<T, TReturn>> ReceivedActionObservable =>
			this.receivedActionSubject.AsObservable();

		/// <inheritdoc />
		public IObservable<Unit> UpdatedObservable => this.updatedSubject;

		public void SetReceiveAction(IObservable<ReceiveActionData<T, TReturn>?>? receiveAction)
		{
			// Disposing first ensures an old source can no longer update the cache.
			this.receiveActionSubscription?.Dispose();
			this.receiveActionSubscription = receiveAction?.Subscribe(this.OnReceived);
		}

		private void OnReceived(ReceiveActionData<T, TReturn>? value)
		{
			// A null notification leaves the cached value, channel and timestamp untouched, so
			// they always describe the last non-null receipt.
			if (value != null)
			{
				this.ReceivedValue = value.Data;
				this.ChannelIndex = value.ChannelIndex;
				this.LastReceived = value.Timestamp;
			}
			// Cached values update regardless of this gate; only forwarding depends on it.
			if (this.IsSupported && this.IsEnabled)
			{
				this.receivedActionSubject.OnNext(value!);
			}
			this.updatedSubject.OnNext(Unit.Default);
		}
	}

}
