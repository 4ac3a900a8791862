/*
 * Describes one received data stream and hands out its data source wrapped in a GateConstant whose
 * IsOpen follows IsEnabled. Enablement needs both a local flag and a service flag set through
 * ICanSetEnabled. Each of those setters stores its flag, recomputes the gate and then notifies.
 * Changes to type, unit or either flag push a Unit on UpdatedObservable. Dispose releases only the
 * gate.
 */
using System;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Eldatix.Mitedor.Common.Processing;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity
{
	using ClientBackend.ExternalConnectivity.Abstractions;

	public class ReceiveDataStreamInfo : IExternalFunction, ICanSetEnabled, IDisposable
	{
		private readonly Subject<Unit> updatedSubject = new();
		private readonly ISingleDataSource<double> dataSource;
		private readonly GateConstant<double> gate;
		private bool isServiceEnabled = true;
		private bool? isEnabled;
		private ReceiveDataStreamType streamDataType;
		private string unit;
		private string id;

		public ReceiveDataStreamInfo(
			ISingleDataSource<double> dataSource,
			string name,
			ReceiveDataStreamType streamDataType,
			string unit,
			string id = null,
			string clockSourceSubId = default)
		{
			this.dataSource = dataSource ?? throw new ArgumentNullException(nameof(dataSource));
			this.isEnabled = true;
			// isEnabled must be set before this line. isServiceEnabled starts true, so the gate
			// opens enabled.
			this.gate = new GateConstant<double>(dataSource, this.IsEnabled);
			this.Name = name;
			// These go through the setters, so they notify during construction, before anyone can
			// have subscribed.
			this.StreamDataType = streamDataType;
			this.Unit = unit;
			this.id = id;
			this.ClockSourceSubId = clockSourceSubId;
		}

		/// <inheritdoc />
		public bool IsSupported => true;

		/// <inheritdoc />
		public ExternalFunctionClassification Classification { get; } =
			ExternalFunctionClassification.ReceiveDataStream;

		/// <inheritdoc />
		public string Id
		{
			// With no explicit id the Name serves as Id, and setting null restores that fallback.
			get => this.id ?? this.Name;
			set => this.id = value;
		}

		/// <summary>
		/// Consumers get the gate, never the raw source.
		/// </summary>
		public ISingleDataSource<double> DataSource => this.gate;

		public string Name { get; }

		public ReceiveDataStreamType StreamDataType
		{
			get => this.streamDataType;
			set
			{
				this.streamDataType = value;
				this.updatedSubject.OnNext(System.Reactive.Unit.Default);
			}
		}

		public string Unit
		{
			get => this.unit;
			set
			{
				this.unit = value;
				this.updatedSubject.OnNext(System.Reactive.Unit.Default);
			}
		}

		public IObservable<Unit> UpdatedObservable => this.updatedSubject;

		public bool IsEnabled
		{
			// A null local flag counts as disabled. For example, local true with service false
			// yields false.
			get => (this.isEnabled is not null and not false) && this.isServiceEnabled;
			set
			{
				this.isEnabled = value;
				// The gate is reset from the combined value, not from the raw setting.
				this.gate.IsOpen = this.IsEnabled;
				this.updatedSubject.OnNext(System.Reactive.Unit.Default);
			}
		}

		bool ICanSetEnabled.IsServiceEnabled
		{
			get => this.isServiceEnabled;
			set
			{
				this.isServiceEnabled = value;
				this.gate.IsOpen = this.IsEnabled;
				this.updatedSubject.OnNext(System.Reactive.Unit.Default);
			}
		}

		public string ClockSourceSubId { get; set; }

		/// <summary>
		/// The subject and the underlying source are not disposed here.
		/// </summary>
		public void Dispose() => ((IDisposable)this.gate).Dispose();
	}
}
