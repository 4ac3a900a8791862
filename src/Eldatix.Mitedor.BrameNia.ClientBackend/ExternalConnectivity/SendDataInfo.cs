/*
 * Wraps an outgoing data channel as an external function. Send passes non-null values to the
 * configured send action only while the function is enabled, optionally throttled by
 * MinimumPeriodBetweenUpdate, and records the last value and send time. Turning the function off,
 * through IsEnabled or the service flag, can push a configured fallback value through the same
 * action. Every successful send and every flag change signals UpdatedObservable.
 */
using Eldatix.Mitedor.Common;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Abstractions;
using System;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;

#nullable enable

namespace Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity
{
	public class SendDataInfo<T> : ISendDataInfo, IExternalFunction, ICanSetEnabled
	{
		private readonly Subject<Unit> updatedSubject = new();
		private Action<T>? sendAction;
		private readonly Func<bool>? isSupportedFunction;
		private readonly T? defaultValueWhenDisabled;
		private bool? isEnabled;
		private bool isServiceEnabled = true;
		private readonly bool isSupported;

		public SendDataInfo(
			bool isSupported,
			string? name = default,
			Action<T>? sendAction = default,
			bool? isEnabled = default,
			T? defaultValueWhenDisabled = default,
			ExternalFunctionClassification classification =
				ExternalFunctionClassification.SendDataStream,
			TimeSpan? minimumPeriodBetweenUpdate = default)
		{
			this.isSupported = isSupported;
			this.Name = name;
			this.sendAction = sendAction;
			// The default null here leaves the function disabled until IsEnabled is set true.
			this.isEnabled = isEnabled;
			this.defaultValueWhenDisabled = defaultValueWhenDisabled;
			this.Classification = classification;
			this.MinimumPeriodBetweenUpdate = minimumPeriodBetweenUpdate;
		}

		public SendDataInfo(
			Func<bool>? isSupportedFunction,
			string? name = default,
			Action<T>? sendAction = default,
			bool? isEnabled = default,
			T? defaultValueWhenDisabled = default,
			ExternalFunctionClassification classification =
				ExternalFunctionClassification.SendDataStream,
			TimeSpan? minimumPeriodBetweenUpdate = default)
		{
			this.isSupportedFunction = isSupportedFunction;
			this.Name = name;
			this.sendAction = sendAction;
			this.isEnabled = isEnabled;
			this.defaultValueWhenDisabled = defaultValueWhenDisabled;
			this.Classification = classification;
			this.MinimumPeriodBetweenUpdate = minimumPeriodBetweenUpdate;
		}

		/// <inheritdoc />
		public bool IsSupported => this.isSupportedFunction?.Invoke() ?? this.isSupported;

		/// <inheritdoc />
		public ExternalFunctionClassification Classification { get; }

		/// <inheritdoc />
		public string Name { get; }

		/// <inheritdoc />
		public string? Id => this.Name;

		public void SetSendAction(Action<T> sendAction)
		{
			this.sendAction = sendAction;
		}

		public TimeSpan? MinimumPeriodBetweenUpdate { get; set; }

		/// <inheritdoc />
		public Type DataType => typeof(T);

		public IObservable<Unit> UpdatedObservable => this.updatedSubject;

		public DateTime? LastSent { get; private set; }

		public T? LastValue { get; private set; }

		public void Send(T value)
		{
			if (this.IsEnabled && this.sendAction != null && value != null)
			{
				var sendTime = PreciseDateTime.UtcNow;
				// A null or zero period turns throttling off.
				if (this.MinimumPeriodBetweenUpdate is { } allowedPeriodBetweenUpdates &&
				    allowedPeriodBetweenUpdates != TimeSpan.Zero)
				{
					// This is null before the first send, and a comparison with null is false, so
					// the first value always goes out. With a 100 ms period and the last send 40
					// ms ago, the value is dropped rather than queued, and LastValue is not
					// touched.
					var hasSent = sendTime - this.LastSent;
					if (hasSent < allowedPeriodBetweenUpdates)
					{
						return;
					}
				}
				this.sendAction.Invoke(value);
				// Recorded only after the action returns, so a throwing action leaves LastSent and
				// LastValue as they were.
				this.LastSent = sendTime;
				this.LastValue = value;
				this.updatedSubject.OnNext(Unit.Default);
			}
		}

		public bool IsEnabled
		{
			get => (this.isEnabled is not null and not false) && this.isServiceEnabled;
			set
			{
				this.isEnabled = value;
				this.OnIsEnabledUpdated();
			}
		}

		bool ICanSetEnabled.IsServiceEnabled
		{
			get => this.isServiceEnabled;
			set
			{
				this.isServiceEnabled = value;
				this.OnIsEnabledUpdated();
			}
		}

		private void OnIsEnabledUpdated()
		{
			// Runs on every change that leaves the function disabled, even if it already was; the
			// fallback bypasses throttling and does not update LastSent or LastValue.
			if (!this.IsEnabled && this.sendAction != null && this.defaultValueWhenDisabled != null)
			{
				this.sendAction.Invoke(this.defaultValueWhenDisabled);
			}
			this.updatedSubject.OnNext(Unit.Default);
		}
	}
}
