/*
 * Feeds a tool's live measurement streams into a JavaScript charting module through Blazor JS
 * interop. InitiateToolWatcher hooks the current-tool service once. When the tool reaches Ready,
 * SubscribeData imports the module, starts a stopwatch, subscribes to each Rx source on the task
 * pool and registers named streams in JS; leaving Ready or switching tools tears these down
 * through UnsubscribeData. A per-name DataStreamState is shared by the render side (InitiateGraph,
 * DisposeRender) and the data side (InitiateNewDataStream), so a graph is drawn once both its HTML
 * target and its stream exist, whichever arrives first.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.ClientBackend.SilentTools;
using Eldatix.Mitedor.Common;
using Eldatix.Mitedor.Common.Logging;
using Eldatix.Mitedor.Common.Processing;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Data;

internal class LiveDataJSHandler : IAsyncDisposable
{
	/// <summary>
	/// One entry per stream name such as "load", found by Name; it is created by whichever of
	/// InitiateGraph or InitiateNewDataStream sees the name first.
	/// </summary>
	private class DataStreamState
	{
		public string HtmlTargetId { get; set; } = string.Empty;

		public DataStreamState(string name)
		{
			Name = name;
		}

		public string Name { get; set; }

		/// <summary>
		/// Set once the JS stream has been created; UnsubscribeData clears it so the next subscribe
		/// creates the stream again.
		/// </summary>
		public bool IsSubscribed { get; set; }

		/// <summary>
		/// Set by InitiateGraph and cleared by DisposeRender, together with HtmlTargetId.
		/// </summary>
		public bool IsReadyForRendering { get; set; }

		/// <summary>
		/// Milliseconds since the Unix epoch when the stream was created; it is passed to JS.
		/// </summary>
		public long StartTime { get; set; }
	}

	/// <summary>
	/// Stays null until the import succeeds, and every JS call checks it first, so calls before
	/// then are skipped.
	/// </summary>
	private IJSObjectReference module;

	/// <summary>
	/// Created fresh on each subscribe; its elapsed milliseconds are the x-value for every stream
	/// except load.
	/// </summary>
	private Stopwatch stopwatch;

	private long msSinceEpoch;

	/// <summary>
	/// Index of the first load-history item; later load points are placed relative to it.
	/// </summary>
	private long? firstLoadTimestamp;

	private long timeCounter;

	/// <summary>
	/// All Rx subscriptions share this source's token, so one Cancel in UnsubscribeData ends every
	/// one of them.
	/// </summary>
	private CancellationTokenSource ComponentCancellationSource = new CancellationTokenSource();

	private List<DataStreamState> DataStreamStates { get; set; } = new List<DataStreamState>();

	/// <summary>
	/// Makes InitiateToolWatcher run its event hookup only once.
	/// </summary>
	private bool IsInitiated { get; set; }

	[Inject]
	private IJSRuntime JS { get; set; }

	[Inject]
	private ICurrentToolService CurrentToolService { get; set; }

	[Inject]
	private NavigationManager Navigation { get; set; }

	private IToolRepresentation Tool { get; set; }

	protected CancellationToken CancelSubscriptionToken { get; private set; }

	/// <summary>
	/// Set at the start of SubscribeData, before its first await, so a second Ready event arriving
	/// during the import returns early.
	/// </summary>
	private bool isSubscribedToTool { get; set; }

	public LiveDataJSHandler(IJSRuntime jSRuntime, ICurrentToolService currentToolService, NavigationManager navigation)
	{
		JS = jSRuntime;
		CurrentToolService = currentToolService;
		Navigation = navigation;
		// Captures the first token so subscriptions made before any unsubscribe can still be
		// cancelled.
		CancelSubscriptionToken = ComponentCancellationSource.Token;
	}

	/// <summary>
	/// A graph that already has a target returns early, so repeat calls do not draw it twice. If
	/// its stream is not yet subscribed, only the target is recorded, and InitiateNewDataStream
	/// draws the graph later.
	/// </summary>
	public void InitiateGraph(string areaGraphId, string graphId)
	{
		// The first graph request also starts watching the tool, which can trigger the whole
		// subscribe path.
		InitiateToolWatcher();
		DataStreamState dataStreamState = DataStreamStates.Find((DataStreamState state) => state.Name == graphId);
		if (dataStreamState == null)
		{
			dataStreamState = new DataStreamState(graphId);
			DataStreamStates.Add(dataStreamState);
		}
		else if (dataStreamState.IsReadyForRendering)
		{
			return;
		}
		dataStreamState.HtmlTargetId = areaGraphId;
		dataStreamState.IsReadyForRendering = true;
		try
		{
			if (module != null && dataStreamState.IsSubscribed)
			{
				module.InvokeVoidAsync("initiateGraph", areaGraphId, graphId);
			}
		}
		catch (Exception)
		{
			if (Log.CheckLogLevel(LogLevel.Error))
			{
				Log.Write(LogLevel.Error, "LiveDataJSHandler InitiateGraph: Failed to connect to js live data handler, to initiate graph");
			}
		}
	}

	/// <summary>
	/// Clears only the render target, so a later InitiateNewDataStream will not draw the graph; the
	/// data stream stays subscribed.
	/// </summary>
	public void DisposeRender(string graphId)
	{
		DataStreamState dataStreamState = DataStreamStates.Find((DataStreamState state) => state.Name == graphId);
		if (dataStreamState == null)
		{
			if (Log.CheckLogLevel(LogLevel.Error))
			{
				Log.Write(LogLevel.Error, "Could not find reference to graphId while disposing render in live data js handler.");
			}
		}
		else
		{
			dataStreamState.HtmlTargetId = string.Empty;
			dataStreamState.IsReadyForRendering = false;
		}
	}

	/// <summary>
	/// If the tool is already Ready, it subscribes at once, because no Ready state change would
	/// arrive to do it.
	/// </summary>
	public void InitiateToolWatcher()
	{
		if (IsInitiated)
		{
			return;
		}
		IsInitiated = true;
		CurrentToolService.CurrentToolChanged += OnToolChanged;
		Tool = CurrentToolService.CurrentTool;
		if (Tool != null)
		{
			Tool.StateChanged += CurrentTool_StateChanged;
		}
		if (Tool != null && Tool.State == ToolRepresentationState.Ready)
		{
			SubscribeData();
		}
	}

	/// <summary>
	/// Moves the state handler from the old tool to the new one and drops the current data. It does
	/// not subscribe again; that waits for the new tool's change to Ready.
	/// </summary>
	private void OnToolChanged(object sender, ValueChangedEventArgs<IToolRepresentation> e)
	{
		if (e.OldValue != null)
		{
			e.OldValue.StateChanged -= CurrentTool_StateChanged;
		}
		if (e.NewValue != null)
		{
			e.NewValue.StateChanged += CurrentTool_StateChanged;
		}
		UnsubscribeData();
		Tool = CurrentToolService.CurrentTool;
		if (CurrentToolService.CurrentTool != null)
		{
			CurrentToolService.CurrentTool.StateChanged += CurrentTool_StateChanged;
		}
	}

	/// <summary>
	/// A change to Ready subscribes, and a change away from Ready unsubscribes; all other
	/// transitions are ignored. Repeated Ready events do nothing because of the isSubscribedToTool
	/// guard.
	/// </summary>
	private void CurrentTool_StateChanged(object sender, ValueChangedEventArgs<ToolRepresentationState> e)
	{
		if (e.NewValue == ToolRepresentationState.Ready)
		{
			SubscribeData();
		}
		else if (e.OldValue == ToolRepresentationState.Ready && e.NewValue != ToolRepresentationState.Ready)
		{
			UnsubscribeData();
		}
	}

	/// <summary>
	/// Returns early unless subscribed. Cancelling ends all Rx subscriptions, and the fresh source
	/// gives the next SubscribeData a token that is still live. Being async void, the method
	/// returns to its caller at the JS await.
	/// </summary>
	protected virtual async void UnsubscribeData()
	{
		if (!isSubscribedToTool)
		{
			return;
		}
		ComponentCancellationSource.Cancel();
		ComponentCancellationSource.Dispose();
		ComponentCancellationSource = new CancellationTokenSource();
		CancelSubscriptionToken = ComponentCancellationSource.Token;
		isSubscribedToTool = false;
		// Clearing the flags lets InitiateNewDataStream create each stream again on the next
		// subscribe.
		foreach (DataStreamState dataStreamState in DataStreamStates)
		{
			dataStreamState.IsSubscribed = false;
		}
		stopwatch?.Stop();
		try
		{
			if (module != null)
			{
				await module.InvokeVoidAsync("disposeDataStreams");
			}
		}
		catch (Exception)
		{
			if (Log.CheckLogLevel(LogLevel.Error))
			{
				Log.Write(LogLevel.Error, "LiveDataJSHandler Unsubscribe: Failed to connect to js live data handler, to dispose data streams");
			}
		}
	}

	/// <summary>
	/// Order matters here: the module is imported first, then the stopwatch is started, then each
	/// source is subscribed and its named JS stream is registered.
	/// </summary>
	private async void SubscribeData()
	{
		if (isSubscribedToTool)
		{
			return;
		}
		isSubscribedToTool = true;
		await InitiateModule();
		if (module == null)
		{
			return;
		}
		stopwatch = new Stopwatch();
		stopwatch.Start();
		SilentToolsRepresentation silentToolsRepresentation = Tool as SilentToolsRepresentation;
		if (silentToolsRepresentation == null)
		{
			return;
		}
		if (Tool.State == ToolRepresentationState.Ready && silentToolsRepresentation.StreamingData == null)
		{
			if (Log.CheckLogLevel(LogLevel.Error))
			{
				Log.Write(LogLevel.Error, "LiveDataJSHandler Subscribe: No streaming data for connected tool");
			}
			return;
		}
		if (Log.CheckLogLevel(LogLevel.Information))
		{
			Log.Write(LogLevel.Information, "Subscribing data on LiveDataJSHandler");
		}
		// Load is read twice: once paired with its index through WithIndex for LoadHistory_OnNext,
		// and once plainly for Load_OnNext.
		ISingleDataSource<double> loadHistorySource = silentToolsRepresentation.StreamingData?.Load;
		if (loadHistorySource != null)
		{
			// ObserveOn the task pool runs handlers off the producer's thread, and passing
			// CancelSubscriptionToken ties each subscription to UnsubscribeData.
			Observable.ObserveOn(Observable.Select(loadHistorySource.WithIndex(), (LongIndexedValue<double> input) => (input.Index, input.Value)), TaskPoolScheduler.Default).Subscribe(LoadHistory_OnNext, CancelSubscriptionToken);
		}
		ISingleDataSource<double> loadSource = silentToolsRepresentation.StreamingData?.Load;
		if (loadSource != null)
		{
			Observable.ObserveOn(loadSource, TaskPoolScheduler.Default).Subscribe(Load_OnNext, CancelSubscriptionToken);
		}
		// The stream is registered even when its source is null; the last three numbers are passed
		// to JS as R, G and B.
		InitiateNewDataStream("load", 233, 30, 99);
		ISingleDataSource<double> temperatureSource = silentToolsRepresentation.StreamingData?.Temperature;
		if (temperatureSource != null)
		{
			Observable.ObserveOn(temperatureSource, TaskPoolScheduler.Default).Subscribe(Temperature_OnNext, CancelSubscriptionToken);
		}
		InitiateNewDataStream("temperature", 160, 140, 100);
		ISingleDataSource<double> surfaceFinishSource = silentToolsRepresentation.StreamingData?.SurfaceFinish;
		if (surfaceFinishSource != null)
		{
			Observable.ObserveOn(surfaceFinishSource, TaskPoolScheduler.Default).Subscribe(SurfaceFinish_OnNext, CancelSubscriptionToken);
		}
		InitiateNewDataStream("surfaceFinish", 48, 206, 191);
		ISingleDataSource<double> vibrationSource = silentToolsRepresentation.StreamingData?.Vibration;
		if (vibrationSource != null)
		{
			Observable.ObserveOn(vibrationSource, TaskPoolScheduler.Default).Subscribe(Vibration_OnNext, CancelSubscriptionToken);
		}
		InitiateNewDataStream("vibration", 254, 128, 12);
		ISingleDataSource<double> deflectionSource = silentToolsRepresentation.StreamingData?.Deflection;
		if (deflectionSource != null)
		{
			Observable.ObserveOn(deflectionSource, TaskPoolScheduler.Default).Subscribe(Deflection_OnNext, CancelSubscriptionToken);
		}
		InitiateNewDataStream("deflection", 102, 16, 242);
		ISingleDataSource<WarningState> loadWarningSource = silentToolsRepresentation.StreamingData?.LoadWarning;
		if (loadWarningSource != null)
		{
			Observable.ObserveOn(loadWarningSource, TaskPoolScheduler.Default).Subscribe(LoadWarning_OnNext, CancelSubscriptionToken);
		}
		ISingleDataSource<WarningState> temperatureWarningSource = silentToolsRepresentation.StreamingData?.TemperatureWarning;
		if (temperatureWarningSource != null)
		{
			Observable.ObserveOn(temperatureWarningSource, TaskPoolScheduler.Default).Subscribe(TemperatureWarning_OnNext, CancelSubscriptionToken);
		}
		ISingleDataSource<WarningState> vibrationWarningSource = silentToolsRepresentation.StreamingData?.VibrationWarning;
		if (vibrationWarningSource != null)
		{
			Observable.ObserveOn(vibrationWarningSource, TaskPoolScheduler.Default).Subscribe(VibrationWarning_OnNext, CancelSubscriptionToken);
		}
	}

	/// <summary>
	/// Imports the module only once. The query string carries the current tick count, so each
	/// import uses a different URL. A failure is logged and leaves module null, which makes
	/// SubscribeData return.
	/// </summary>
	public async Task InitiateModule()
	{
		if (module != null)
		{
			return;
		}
		if (JS != null)
		{
			try
			{
				module = await JSRuntimeExtensions.InvokeAsync<IJSObjectReference>(JS, "import", $"./_content/Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp/javascript/module/LiveDataHandler.js?v={DateTime.Now.Ticks}");
				return;
			}
			catch (Exception)
			{
				if (Log.CheckLogLevel(LogLevel.Error))
				{
					Log.Write(LogLevel.Error, "LiveDataJSHandler InitiateModule: Failed to connect initiate js module");
				}
				return;
			}
		}
	}

	/// <summary>
	/// Reuses or creates the state and skips it if already subscribed. It then stamps the start
	/// time, creates the stream in JS and, if a target is already recorded, draws the graph.
	/// </summary>
	private async void InitiateNewDataStream(string dataSource, int R, int G, int B)
	{
		DataStreamState dataStream = DataStreamStates.Find((DataStreamState state) => state.Name == dataSource);
		if (dataStream == null)
		{
			dataStream = new DataStreamState(dataSource);
			DataStreamStates.Add(dataStream);
		}
		else if (dataStream.IsSubscribed)
		{
			return;
		}
		dataStream.IsSubscribed = true;
		TimeSpan t = DateTime.UtcNow - new DateTime(1970, 1, 1);
		msSinceEpoch = (long)t.TotalMilliseconds;
		dataStream.StartTime = (long)t.TotalMilliseconds;
		try
		{
			if (module != null)
			{
				await module.InvokeVoidAsync("initiateNewDataStream", dataStream.Name, dataStream.StartTime, R, G, B);
				if (dataStream.IsReadyForRendering)
				{
					// This covers the case where InitiateGraph ran before the stream existed.
					await module.InvokeVoidAsync("initiateGraph", dataStream.HtmlTargetId, dataStream.Name);
				}
			}
		}
		catch (Exception)
		{
			if (Log.CheckLogLevel(LogLevel.Error))
			{
				Log.Write(LogLevel.Error, "LiveDataJSHandler InitiateNewDataStream: Failed to connect to js live data handler, to initiate new data stream");
			}
		}
	}

	/// <summary>
	/// The call is fire-and-forget: the point is the stopwatch's elapsed milliseconds paired with
	/// the value.
	/// </summary>
	private void Deflection_OnNext(double value)
	{
		IJSObjectReference iJSObjectReference = module;
		if (iJSObjectReference != null)
		{
			iJSObjectReference.InvokeVoidAsync("AddDataPoint", "deflection", stopwatch.ElapsedMilliseconds, value);
		}
	}

	private void VibrationWarning_OnNext(WarningState state)
	{
	}

	private void Vibration_OnNext(double value)
	{
		IJSObjectReference iJSObjectReference = module;
		if (iJSObjectReference != null)
		{
			iJSObjectReference.InvokeVoidAsync("AddDataPoint", "vibration", stopwatch.ElapsedMilliseconds, value);
		}
	}

	private void SurfaceFinish_OnNext(double value)
	{
		IJSObjectReference iJSObjectReference = module;
		if (iJSObjectReference != null)
		{
			iJSObjectReference.InvokeVoidAsync("AddDataPoint", "surfaceFinish", stopwatch.ElapsedMilliseconds, value);
		}
	}

	private void TemperatureWarning_OnNext(WarningState state)
	{
	}

	private void Temperature_OnNext(double value)
	{
		IJSObjectReference iJSObjectReference = module;
		if (iJSObjectReference != null)
		{
			iJSObjectReference.InvokeVoidAsync("AddDataPoint", "temperature", stopwatch.ElapsedMilliseconds, value);
		}
	}

	private void LoadWarning_OnNext(WarningState state)
	{
	}

	/// <summary>
	/// The first item fixes the base index. For example, a first index of 50000 and a later one of
	/// 70000 send x = (70000 - 50000) / 10000 = 2; the first item itself sends 0.
	/// </summary>
	private void LoadHistory_OnNext((long, double) tuple)
	{
		long valueOrDefault = firstLoadTimestamp.GetValueOrDefault();
		if (!firstLoadTimestamp.HasValue)
		{
			valueOrDefault = tuple.Item1;
			firstLoadTimestamp = valueOrDefault;
		}
		IJSObjectReference iJSObjectReference = module;
		if (iJSObjectReference != null)
		{
			iJSObjectReference.InvokeVoidAsync("AddDataPoint", "load", (tuple.Item1 - firstLoadTimestamp) / 10000, tuple.Item2);
		}
	}

	private void Load_OnNext(double value)
	{
	}

	/// <summary>
	/// Only JSDisconnectedException is caught while disposing the module. UnsubscribeData then
	/// runs, and any failure of its own JS call is caught and logged inside it.
	/// </summary>
	async ValueTask IAsyncDisposable.DisposeAsync()
	{
		try
		{
			if (module != null)
			{
				await module.DisposeAsync();
			}
		}
		catch (JSDisconnectedException)
		{
			if (Log.CheckLogLevel(LogLevel.Error))
			{
				Log.Write(LogLevel.Error, "LiveDataJSHandler DisposeAsync: Failed to dispose.");
			}
		}
		UnsubscribeData();
	}
}
