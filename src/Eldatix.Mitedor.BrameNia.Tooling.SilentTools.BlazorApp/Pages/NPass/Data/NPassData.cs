/*
 * Tracks a run of passes toward a target diameter. Every property reads and writes through the
 * shared NPassData_Data object, which a subclass must set before any other member is used. Passes
 * build up in PassHistory, and the last entry is the current pass. Each change to that collection
 * recomputes ProgressState, raises StateHasChanged and then StoreData. Subclasses decide how each
 * new pass is filled in and calculated.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.NPass.Data
{
    public abstract class NPassData
    {
        public delegate void Notify();

        /// <summary>
        /// Only derived classes in this assembly can assign it; their constructors set it first
        /// because every property below dereferences it.
        /// </summary>
        public NPassData_Data Data { get; private protected set; }

        public virtual ObservableCollection<NPassPass> PassHistory
        {
            get => Data.PassHistory;
            set => Data.PassHistory = value;
        }

        public virtual NPassSettings Settings
        {
            get => Data.Settings;
            set => Data.Settings = value;
        }

        public virtual NPassSetup_Data Setup
        {
            get => Data.Setup;
            set => Data.Setup = value;
        }

        /// <summary>
        /// This is null while the history is empty, so members that use CurrentPass need at least
        /// one pass.
        /// </summary>
        public virtual NPassPass CurrentPass => PassHistory.LastOrDefault();

        public virtual NPassProgressState ProgressState
        {
            get => Data.ProgressState;
            set => Data.ProgressState = value;
        }

        public virtual int NumberOfPasses
        {
            get => Data.Setup.NumberOfPasses;
            set => Data.Setup.NumberOfPasses = value;
        }

        /// <summary>
        /// Passes are counted from one: after the first pass is seeded, this is 1.
        /// </summary>
        public virtual int CurrentPassNumber => PassHistory.Count;

        public virtual void CalculateDiviationForCurrentPass()
        {
            // The flag is true only when the current pass is the planned final one, for example
            // pass 3 of 3.
            NPassMath.UpdateDeviationAfterPass(CurrentPass, CurrentPassNumber == NumberOfPasses);
        }

        public virtual void UpdateMeasuredDiameter(double measuredDiameter)
        {
            // An unchanged value returns early, so the deviation is not recalculated and StoreData
            // is not raised again.
            if (measuredDiameter != CurrentPass.MeasuredDiameterAfterPassThis)
            {
                CurrentPass.MeasuredDiameterAfterPassThis = measuredDiameter;
                UpdateDeviation();
                RunStoreData();
            }
        }

        public abstract void TriggerNextPass();

        public virtual void TriggerSetupFinished()
        {
            // A new collection replaces the old one, and the handler is attached before the Add,
            // so seeding the first pass already moves ProgressState to Pass.
            PassHistory = new ObservableCollection<NPassPass>();
            PassHistory.CollectionChanged += UpdateProgressState;
            PassHistory.Add(new NPassPass()
            {
                MeasuredDiameterAfterPassPrevious = Setup.InitialMeasuredDiameter,
                TargetDiameter = Setup.TargetDiameter
            });
        }

        private protected void UpdateProgressState(object sender, NotifyCollectionChangedEventArgs arg)
        {
            // With NumberOfPasses at 3, a count of 0 gives Setup, 1 to 3 give Pass, and 4 gives
            // Finish.
            if (NumberOfPasses < CurrentPassNumber) { ProgressState = NPassProgressState.Finish; }
            else if (CurrentPassNumber == 0) { ProgressState = NPassProgressState.Setup; }
            else if (NumberOfPasses >= CurrentPassNumber) { ProgressState = NPassProgressState.Pass; }
            else { ProgressState = NPassProgressState.Setup; }
            
            RunStateHasChanged();
            RunStoreData();
        }

        private protected virtual void UpdateDeviation()
        {
            // A measured diameter of exactly 0 sets the deviation to 0 instead of calculating it.
            if (CurrentPass.MeasuredDiameterAfterPassThis == 0) { CurrentPass.DeviationAfterPassThis = 0; }
            else { CalculateDiviationForCurrentPass(); }
        }

        public abstract void CalculateValuesForPassFirst();

        public event Notify StateHasChanged;
        public event Notify StoreData;
        public event Notify RestartNPassEvent;
        public event Notify ResetNPassEvent;
        public event Notify CutsideOrWorkflowHasChangedEvent;

        private protected virtual void RunStateHasChanged() => StateHasChanged?.Invoke();
        public virtual void RunStoreData() => StoreData?.Invoke();
        public virtual void RestartNPass() => RestartNPassEvent?.Invoke();

        public virtual void CutsideOrWorkflowHasChanged() => CutsideOrWorkflowHasChangedEvent?.Invoke();

        public virtual void ResetNPass() => ResetNPassEvent?.Invoke();
    }
}
