/*
 * Tracks a woodpecker test run on one tool. While a run is active, it counts acknowledged
 * load-limit actions from the machine manager and counts each time the tool's streamed load rises
 * to the configured high load limit. The limit comes from settings and is kept current by a
 * subscription made in the constructor. StopWoodpecker relies on a prior StartWoodpecker, because
 * it uses the stored tool. A run also stops itself when the tool's state drops below Ready.
 */
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Configuration;
using Eldatix.Mitedor.BrameNia.ClientBackend.MachineIntegration;
using Eldatix.Mitedor.Common;
using Eldatix.Mitedor.Common.Processing;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.SilentTools.MachineIntegration
{
    public class SilentToolsMachineTest : IDisposable
    {
        private readonly IMachineManagerCpc1 machineManager;
        private readonly ISettingsManager settingsManager;
        private CompositeDisposable cleanup = new CompositeDisposable();
        private readonly DataSource<bool> _IsWoodpeckerActive = new DataSource<bool>(false);
        private readonly ObservableCounter _SetLoadLimitCounter = new ObservableCounter();
        private readonly ObservableCounter _LoadOverLimitCounter = new ObservableCounter();
        private double loadLimit;
        private CompositeDisposable _WoodpeckerDisposable;
        private bool _isWoodpeckerLoadOverLimit;
        private SilentToolsRepresentation _woodpeckerTool;
        private bool disposedValue;

        public SilentToolsMachineTest(IMachineManagerCpc1 machineManager, ISettingsManager settingsManager)
        {
            this.machineManager = machineManager;
            this.settingsManager = settingsManager;

            InitializeSubscriptions();
        }

        private void InitializeSubscriptions()
        {
            var settings = settingsManager.GetSettings<ToolsMachineSettings>();

            // StartWith pushes the current LoadLimitHigh right away, so loadLimit holds the
            // configured value before any change arrives. Without it, loadLimit would stay 0 until
            // the setting changed.
            cleanup.Add(
                settings.LoadLimitHighSource
                    .StartWith(settings.LoadLimitHigh)
                    .Subscribe(LoadLimit_OnNext)
            );
        }

        private void LoadLimit_OnNext(double newLimit)
        {
            loadLimit = newLimit;
        }

        /// <summary>
        /// StartWith takes the Output value at the moment this property is read, so subscribers get
        /// that value first and then what the source emits.
        /// </summary>
        public IObservable<bool> IsWoodpeckerActive => _IsWoodpeckerActive.StartWith(_IsWoodpeckerActive.Output);
        public IObservable<int> SetLoadLimitCounter => _SetLoadLimitCounter;
        public IObservable<int> LoadOverLimitCounter => _LoadOverLimitCounter;

        public void StartWoodpecker(SilentToolsRepresentation tool)
        {
            _woodpeckerTool = tool;
            _IsWoodpeckerActive.AddData(true);
            // Counters and the over-limit flag are reset on every start, so counts from an earlier
            // run are not carried into this one.
            _SetLoadLimitCounter.Reset();
            _LoadOverLimitCounter.Reset();
            _isWoodpeckerLoadOverLimit = false;
            // Both subscriptions share one CompositeDisposable, so StopWoodpecker or Dispose ends
            // them together.
            _WoodpeckerDisposable = new CompositeDisposable
            {
                machineManager.ActionReceived((int)ToolingActionType.LoadLimit, ActionClass.Acknowledged).Subscribe(_ => _SetLoadLimitCounter.Increment()),
                _woodpeckerTool.StreamingData.Load.Subscribe(WoodpeckerLoad_OnNext)
            };
            _woodpeckerTool.StateChanged += Woodpecker_ToolStateChanged;
        }

        public void StopWoodpecker()
        {
            _woodpeckerTool.StateChanged -= Woodpecker_ToolStateChanged;
            _WoodpeckerDisposable?.Dispose();
            _WoodpeckerDisposable = null;
            _IsWoodpeckerActive.AddData(false);
        }

        /// <summary>
        /// Hysteresis example with a limit of 5.0: a load of 5.0 sets the flag and counts once. A
        /// load of 4.995 keeps the flag, since it is not below 4.99. A load of 4.98 clears the
        /// flag, and the next 5.0 counts again.
        /// </summary>
        private void WoodpeckerLoad_OnNext(double newLoad)
        {
            if (_isWoodpeckerLoadOverLimit)
            {
                const double tolerance = 0.01;

                // Limit is exceeded add a small tolerance to prevent fast toggling when the load
                // is close to the limit
                if (newLoad < (loadLimit - tolerance))
                {
                    _isWoodpeckerLoadOverLimit = false;
                }
            }
            else if (newLoad >= loadLimit)
            {
                // Limit is exceeded
                _isWoodpeckerLoadOverLimit = true;
                _LoadOverLimitCounter.Increment();
            }
        }

        private void Woodpecker_ToolStateChanged(object sender, ValueChangedEventArgs<ToolRepresentationState> e)
        {
            // This depends on the enum's ordering, so any state that compares below Ready ends the
            // run.
            if (e.NewValue < ToolRepresentationState.Ready)
            {
                StopWoodpecker();
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            // The flag makes repeated Dispose calls do nothing after the first.
            if (!disposedValue)
            {
                if (disposing)
                {
                    _WoodpeckerDisposable?.Dispose();
                    _WoodpeckerDisposable = null;

                    cleanup?.Dispose();
                    cleanup = null;
                }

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
