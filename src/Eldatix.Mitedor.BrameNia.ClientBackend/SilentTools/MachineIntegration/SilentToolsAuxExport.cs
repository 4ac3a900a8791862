/*
 * Forwards sensor streams to external output channels only while aux-signal export is enabled in
 * the machine settings and the tool is in the Ready state. Both conditions are merged into one
 * boolean stream, and each change of that stream either subscribes the available source streams to
 * their matching outputs or tears those subscriptions down and clears the outputs. The enable
 * subscription is created in the constructor and lives until Dispose.
 */
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Abstractions;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Configuration;
using Eldatix.Mitedor.Common;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.SilentTools.MachineIntegration
{
    public class SilentToolsAuxExport : IDisposable
    {
        private readonly IStreamingData dataSource;
        private readonly ISetupData setupData;
        private readonly ISendDataStream sendDataStream;
        private readonly SilentToolsRepresentation toolRepresentation;
        private readonly ToolsMachineSettings silentToolsMachineSettings;
        /// <summary>
        /// Holds the forwarding subscriptions; it is null while export is stopped and is rebuilt on
        /// each start.
        /// </summary>
        private CompositeDisposable disposables;
        private IDisposable EnabledSubscription;
        private bool disposedValue;

        public SilentToolsAuxExport(IStreamingData source, ISetupData setup, ISendDataStream sendDataStream, SilentToolsRepresentation tool, ToolsMachineSettings silentToolsMachineSettings)
        {
            dataSource = source ?? throw new ArgumentNullException(nameof(source));
            setupData = setup ?? throw new ArgumentNullException(nameof(setup));
            this.sendDataStream = sendDataStream ?? throw new ArgumentNullException(nameof(sendDataStream));
            toolRepresentation = tool ?? throw new ArgumentNullException(nameof(tool));
            this.silentToolsMachineSettings = silentToolsMachineSettings ?? throw new ArgumentNullException(nameof(silentToolsMachineSettings));

            SetupAuxExport();
        }

        private void SetupAuxExport()
        {
            // The event only fires on changes, so StartWith seeds the current state. Without it,
            // CombineLatest would emit nothing until the first state change.
            var toolInStartStateSource = Observable.FromEventPattern<ValueChangedEventArgs<ToolRepresentationState>>(
                                                        e => toolRepresentation.StateChanged += e,
                                                        e => toolRepresentation.StateChanged -= e
                                                    )
                                                    .Select(e => e.EventArgs.NewValue == ToolRepresentationState.Ready)
                                                    .StartWith(new[] { toolRepresentation.State == ToolRepresentationState.Ready })
                                                    .DistinctUntilChanged();

            // CombineLatest needs a value from both inputs, and StartWith supplies the current
            // setting. For example, with export enabled and the tool Ready it yields true and
            // starts export. If the setting then turns off, it yields false and stops export.
            EnabledSubscription = silentToolsMachineSettings.IsAuxSignalExportEnabledSource
                .StartWith(silentToolsMachineSettings.IsAuxSignalExportEnabled)
                .CombineLatest(
                    toolInStartStateSource,
                    ( a, b ) => a && b
                )
                .DistinctUntilChanged()
                .Subscribe(enabled =>
                {
                    if (enabled)
                    {
                        StartAuxExport();
                    }
                    else
                    {
                        StopAuxExport();
                    }
                });
        }

        private void StartAuxExport()
        {
            disposables = new CompositeDisposable();

            // Each stream is forwarded only when the setup reports it available and the output
            // channel exists. Skipped streams receive nothing.
            if (setupData.IsTemperatureAvailable && sendDataStream.Temperature != null)
            {
                disposables.Add(
                    dataSource.Temperature
                        .WithIndex()
                        .Subscribe(sendDataStream.Temperature.Send)
                );
            }

            if (setupData.IsSurfaceQualityAvailable && sendDataStream.Vibration != null)
            {
                disposables.Add(
                    dataSource.Vibration
                        .WithIndex()
                        .Subscribe(sendDataStream.Vibration.Send)
                );
            }

            if (setupData.IsSurfaceQualityAvailable && sendDataStream.SurfaceFinish != null)
            {
                disposables.Add(
                    dataSource.SurfaceFinish
                        .WithIndex()
                        .Subscribe(sendDataStream.SurfaceFinish.Send)
                );
            }

            if (setupData.IsLoadAvailable && sendDataStream.Load != null)
            {
                disposables.Add(
                    dataSource.Load
                        .WithIndex()
                        .Subscribe(sendDataStream.Load.Send)
                );
            }
        }

        private void ClearAuxes()
        {
            // used to set all values in exported aux signal empty if sendng have been stopped
            sendDataStream.Temperature?.Send(new LongIndexedValue<double>());
            sendDataStream.Vibration?.Send(new LongIndexedValue<double>());
            sendDataStream.SurfaceFinish?.Send(new LongIndexedValue<double>());
            sendDataStream.Load?.Send(new LongIndexedValue<double>());
        }

        private void StopAuxExport()
        {
            // Clearing runs before disposal, even when export never started.
            ClearAuxes();

            disposables?.Dispose();
            // Resetting to null lets a repeated stop, such as one from Dispose after a false
            // value, pass safely through the null-conditional dispose.
            disposables = null;
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // The enable subscription is disposed first so no later value can restart
                    // export after the final stop below.
                    EnabledSubscription?.Dispose();
                    EnabledSubscription = null;

                    StopAuxExport();
                }

                // Setting the flag makes further Dispose calls do nothing.
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
    }
}
