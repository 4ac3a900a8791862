/*
 * Holds the setup for a multi-pass workflow and keeps its derived values consistent as they are
 * edited. Every overridden property forwards to an inner NPassSetup_Data instance, which the
 * second constructor can take in, so that object holds the actual state. Setters chain together:
 * changing the nominal, a tolerance, or the ISO deviation and IT grade recomputes the target
 * diameter. The target's setter then validates it, recalculates its position in the band, and
 * raises StateHasChangedEvent and StoreEvent. ISO tolerances are looked up in millimetres and
 * converted back to inches when units are not metric.
 */
using Eldatix.Mitedor.Common.IsoTolerance;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.NPass.Data
{
    public class NPassSetup : NPassSetup_Data
    {
        /// <summary>
        /// Backing store for every overridden property; replacing it switches all state at once.
        /// </summary>
        internal NPassSetup_Data Data { get; set; } = new NPassSetup_Data();

        public NPassSetup(NPassSettings settings)
        {
            // Settings is assigned first because rounding and unit conversion below read
            // Settings.Units.
            Settings = settings;
            // Must precede InitiateProgramDiameters, which sizes the list from this count.
            NumberOfPasses = 3;
            // Flattens the deviation keys of every hole entry into one list without duplicates.
            Data.DeviationAlternativesFullList = ToleranceDictionary.Holes.Values.SelectMany(deviations => deviations.Keys).Distinct().ToList();
            HandleTolerancesWhenUserUpdatesTargetDIameterNominal();
            UpdateRoundToDigits();
            InitiateProgramDiameters();
        }

        /// <summary>
        /// Restores a setup from stored data and keeps its stored selections, tolerances and
        /// rounding; the tolerance reconciliation and rounding update from the first constructor
        /// are not re-run.
        /// </summary>
        public NPassSetup(NPassSetup_Data data, NPassSettings settings)
        {
            Data = data;
            Settings = settings;
            // Written straight to Data so the setter's validation and StateHasChangedEvent do not
            // run during construction.
            Data.InitialMeasuredDiameter = 0;
            InitiateProgramDiameters();
        }

        private void InitiateProgramDiameters()
        {
            // A list at least as long as the pass count is kept as is. A shorter one is discarded
            // and refilled with zeros, so 2 entries for 3 passes become 0, 0, 0.
            if (ProgramDiameters.Count < NumberOfPasses)
            {
                ProgramDiameters.Clear();
                for (int i = 0; i < NumberOfPasses; i++)
                {
                    ProgramDiameters.Add(0);
                }
            }
            // Subscribed after filling, so the fill raises no store events. The handler sits on
            // the collection present now, so a collection assigned later through the setter raises
            // none.
            ProgramDiameters.CollectionChanged += ProgramDiametersHasChanged;
        }

        private void ProgramDiametersHasChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Any add, remove or replace in the program diameters is persisted through StoreEvent.
            RunStoreEvent();
        }

        public NPassSettings Settings { get; set; }
        /// <summary>
        /// Each override reads and writes Data, not the storage inherited from the base class.
        /// </summary>
        public override int NumberOfPasses { get { return Data.NumberOfPasses; } set { Data.NumberOfPasses = value; } }
        public override double TargetPercentageFromLowerTolerance { get { return Data.TargetPercentageFromLowerTolerance; } set { Data.TargetPercentageFromLowerTolerance = value; } }
        public override IList<string> Deviations { get { return Data.Deviations; } set { Data.Deviations = value; } }
        public override IList<int> Itgrades { get { return Data.Itgrades; } set { Data.Itgrades = value; } }
        /// <summary>
        /// Setting the digit count also rebuilds the standard numeric format string, so 3 gives F3.
        /// </summary>
        public override int RoundToDigits { get { return Data.RoundToDigits; }
            set 
            { 
                Data.RoundToDigits = value;
                RoundToDigitsStringFormater = "F" + value.ToString();
            }
        }
        public override string RoundToDigitsStringFormater { get { return Data.RoundToDigitsStringFormater; } set { Data.RoundToDigitsStringFormater = value; } }
        public override bool IsWearAndOffsetSelected { get { return Data.IsWearAndOffsetSelected; } set { Data.IsWearAndOffsetSelected = value; } }
        public override bool IsRadialWorkflowSelected { get { return Data.IsRadialWorkflowSelected; } set { Data.IsRadialWorkflowSelected = value; } }
        public override bool IsNegativeCutsideSelected { get { return Data.IsNegativeCutsideSelected; } set { Data.IsNegativeCutsideSelected = value; } }
        /// <summary>
        /// Read-only here; they follow the nominal and tolerances held in Data.
        /// </summary>
        public override double UpperToleranceLimit { get { return Data.UpperToleranceLimit; } }
        public override double LowerToleranceLimit { get { return Data.LowerToleranceLimit; } }
        public override ObservableCollection<double> ProgramDiameters { get { return Data.ProgramDiameters; } set { Data.ProgramDiameters = value; } }
        public override string InvalidInitialMeasuredDiameterString { get { return Data.InvalidInitialMeasuredDiameterString; } set { Data.InvalidInitialMeasuredDiameterString = value; } }
        public override string InvalidTargetDiameterNominalString { get { return Data.InvalidTargetDiameterNominalString; } set { Data.InvalidTargetDiameterNominalString = value; } }
        public override string InvalidLowerToleranceString { get { return Data.InvalidLowerToleranceString; } set { Data.InvalidLowerToleranceString = value; } }
        public override string InvalidUpperToleranceString { get { return Data.InvalidUpperToleranceString; } set { Data.InvalidUpperToleranceString = value; } }
        public override string InvalidTargetDiameterString { get { return Data.InvalidTargetDiameterString; } set { Data.InvalidTargetDiameterString = value; } }

        public override double InitialMeasuredDiameter
        {
            get { return Data.InitialMeasuredDiameter; }
            set
            {
                Data.InitialMeasuredDiameter = value;
                // Validation returns a message string that is stored for display.
                InvalidInitialMeasuredDiameterString = NPassValidation.InitialDiameter(value, Settings.Strings);
                // The nominal is validated again as well, with the whole setup passed to the
                // validator.
                CheckTargetDiameterNominal(TargetDiameterNominal);
                // Only StateHasChangedEvent fires here; there is no StoreEvent.
                RunStateHasChanged();
            }
        }
        public override Tolerance Tolerances { get { return Data.Tolerances; } set { Data.Tolerances = value; } }
        public override string SelectedDeviation
        {
            get { return Data.SelectedDeviation; }
            set
            {
                // Selecting the same deviation again does nothing.
                if (value != Data.SelectedDeviation)
                {
                    Data.SelectedDeviation = value;
                    if (value != "-")
                    {
                        // Tolerances are zeroed on Data, not through the setters. Those setters
                        // would treat 0 as a manual override and reset the deviation just chosen
                        // back to "-".
                        Data.UpperTolerance = 0;
                        Data.LowerTolerance = 0;
                        CalculateDiameter();
                        IList<int> itgrades = new List<int>();
                        // IT grades available for this deviation at the nominal, which is
                        // converted to millimetres first.
                        IsoTolerance.TryGetItGrades(ConvertFromInchesToMillimetreIfImperial(TargetDiameterNominal), value, out itgrades);
                        Itgrades = itgrades;
                        // The grade selection is cleared directly, so the SelectedItgrade setter
                        // does not run a lookup with the old grade.
                        Data.SelectedItgrade = "-";
                    }
                    else
                    {
                        // Choosing "-" empties the grade list and zeroes both tolerances through
                        // the setters, which also clears the ISO selectors.
                        Itgrades = new List<int>();
                        ResetToleranceValues();
                    }
                }
            }
        }
        public override string SelectedItgrade
        {
            get { return Data.SelectedItgrade; }
            set
            {
                if (value != Data.SelectedItgrade)
                {
                    Data.SelectedItgrade = value;
                    // A numeric grade looks up ISO tolerances and stores the setup. Text other
                    // than "-" that is not a number makes Convert.ToInt32 throw during the lookup.
                    if (value != "-")
                    {
                        CalculateIsoTolerances();
                        RunStoreEvent();
                    }
                    else
                    {
                        ResetToleranceValues();
                    }
                }
            }
        }
        public override double TargetDiameterNominal
        {
            get { return Data.TargetDiameterNominal; }
            set
            {
                // Order matters: validate first, then recompute the target with the current
                // tolerances, then reconcile the ISO selection. The reconciliation can change the
                // tolerances and recompute the target again.
                if (value != Data.TargetDiameterNominal)
                {
                    Data.TargetDiameterNominal = value;
                    CheckTargetDiameterNominal(Data.TargetDiameterNominal);
                    CalculateDiameter();
                    HandleTolerancesWhenUserUpdatesTargetDIameterNominal();
                    RunStateHasChanged();
                }
            }
        }
        public override double UpperTolerance
        {
            get { return Data.UpperTolerance; }
            set
            {
                // CalculateIsoTolerances sets Tolerances before assigning here, so its own
                // assignments match and keep the ISO selection.
                if (value != Data.UpperTolerance)
                {
                    if (value != Tolerances.Upper) // If different from the value in the selected ISO Tolerance, then override the ISO Tolerance by clearing them
                    {
                        OverrideISOToleranceWithManualInput();
                    }
                    Data.UpperTolerance = value;
                    ValidateUpperTolerances();
                    CalculateDiameter();
                    RunStateHasChanged();
                }
            }
        }
        public override double LowerTolerance
        {
            get { return Data.LowerTolerance; }
            set
            {
                if (value != Data.LowerTolerance)
                {
                    if (value != Tolerances.Lower) // If different from the value in the selected ISO Tolerance, then override the ISO Tolerance by clearing them
                    {
                        OverrideISOToleranceWithManualInput();
                    }
                    // The new value is stored before validation and recalculation because both
                    // read it back.
                    Data.LowerTolerance = value;
                    ValidateLowerTolerances();
                    CalculateDiameter();
                    RunStateHasChanged();
                }
            }
        }
        public override double TargetDiameter
        {
            get { return Data.TargetDiameter; }
            set
            {
                // No equality check: every assignment validates, recomputes the band percentage,
                // and raises both StateHasChangedEvent and StoreEvent.
                Data.TargetDiameter = value; 
                ValidateTargetDiameter();
                // Keeps the target's relative position, so CalculateDiameter moves it
                // proportionally when the tolerances change later.
                CalculateTargetPercentageFromLowerTolerance();
                RunStateHasChanged();
                RunStoreEvent();
            }
        }
        public override IList<string> DeviationAlternativesFullList { get { return Data.DeviationAlternativesFullList; } }

        /// <summary>
        /// Parameterless callbacks; each is invoked with ?. so having no subscribers is fine.
        /// </summary>
        public delegate void Notify();
        public event Notify StateHasChangedEvent;
        public event Notify ResetNPassEvent;
        public event Notify IsFinishedEvent;
        public event Notify StoreEvent;

        public void ResetNPass()
        {
            ResetNPassEvent?.Invoke();
        }

        private void RunStateHasChanged()
        {
            StateHasChangedEvent?.Invoke();
        }
        public void RunStoreEvent()
        {
            StoreEvent?.Invoke();
        }

        public void RunIsFinishedEvent()
        {
            IsFinishedEvent?.Invoke();
        }

        public void UpdateRoundToDigits()
        {
            // Metric rounds to 3 decimals; any other unit type rounds to 4.
            RoundToDigits = Settings.Units.UnitType == LengthUnitType.metric ? 3 : 4;
        }

        private void CalculateIsoTolerances()
        {
            Tolerance t = new Tolerance(Double.NaN, Double.NaN);
            IsoTolerance.TryGetTolerances(ConvertFromInchesToMillimetreIfImperial(TargetDiameterNominal), SelectedDeviation, Convert.ToInt32(SelectedItgrade), out t);
            // A null out value is replaced by NaN limits.
            t ??= new Tolerance(Double.NaN, Double.NaN);
            // Converted back to the display unit and rounded: in imperial, 0.021 mm becomes 0.021
            // / 25.4 ≈ 0.000827, rounded to 0.0008.
            Tolerances = new Tolerance(
                Math.Round(ConvertFromMillimetreToInchesIfImperial(t.Upper), RoundToDigits),
                Math.Round(ConvertFromMillimetreToInchesIfImperial(t.Lower), RoundToDigits)
                );
            // Tolerances is set first so these setters see matching ISO values and keep the
            // selection. NaN never compares equal, so a NaN result takes the override path and
            // clears the selection.
            UpperTolerance = Tolerances.Upper;
            LowerTolerance = Tolerances.Lower;
        }

        private double ConvertFromInchesToMillimetreIfImperial(double value)
        {
            // Any non-metric unit is treated as inches of 25.4 mm.
            if (Settings.Units.UnitType != LengthUnitType.metric)
            {
                return value * 25.4;
            }
            return value;
        }

        private double ConvertFromMillimetreToInchesIfImperial(double value)
        {
            if (Settings.Units.UnitType != LengthUnitType.metric)
            {
                return value / 25.4;
            }
            return value;
        }

        private void ResetToleranceValues()
        {
            UpperTolerance = 0;
            LowerTolerance = 0;
        }

        /// <summary>
        /// The deviation list is left in place, so another deviation can still be picked.
        /// </summary>
        private void OverrideISOToleranceWithManualInput()
        {
            // Clear the ISO Tolerancees because the user wants to use "other" values
            ResetISOToleranceSelectors();

            // Clear the itgrade list
            Itgrades = new List<int>();
        }

        private void HandleTolerancesWhenUserUpdatesTargetDIameterNominal()
        {
            // The ISO selection is kept only when the deviation still exists for the new nominal
            // and the chosen grade is available for it; otherwise everything is cleared.
            bool clear = true;
            IList<string> deviations;
            IsoTolerance.TryGetHoleDeviations(ConvertFromInchesToMillimetreIfImperial(TargetDiameterNominal), out deviations);
            if (deviations.Contains(SelectedDeviation))
            {
                IList<int> itgrades;
                IsoTolerance.TryGetItGrades(ConvertFromInchesToMillimetreIfImperial(TargetDiameterNominal), SelectedDeviation, out itgrades);
                // A grade of "-" also counts as unusable, so the deviation is cleared too.
                if (SelectedItgrade != "-")
                {
                    if (itgrades.Contains(Convert.ToInt32(SelectedItgrade)))
                    {
                        // Both deviation and itgrade can be used
                        clear = false;
                        CalculateIsoTolerances();
                    }
                }
            }
            if (clear)
            {
                ResetISOToleranceSelectors();

                // Clear the itgrade list
                Itgrades = new List<int>();

                // Clear deviations
                Deviations = new List<string>();
                
                // Clear tolerance values
                ResetToleranceValues();
            }

            // Add the updated list of deviations from updated targetdiameternominal
            IList<string> de = new List<string>();
            // The deviation list is always refreshed for the new nominal, whether or not the
            // selection survived.
            IsoTolerance.TryGetHoleDeviations(ConvertFromInchesToMillimetreIfImperial(Data.TargetDiameterNominal), out de);
            Deviations = de;
        }

        /// <summary>
        /// Writes to Data directly, so the selector setters and their lookups do not run.
        /// </summary>
        private void ResetISOToleranceSelectors()
        {
            // Clear the itgrade text
            Data.SelectedItgrade = "-";

            // Clear the deviation text
            Data.SelectedDeviation = "-";

            // Clear the Tolearance
            Tolerances = new Tolerance(Double.NaN, Double.NaN);
        }

        private void CheckTargetDiameterNominal(double value)
        {
            InvalidTargetDiameterNominalString = NPassValidation.TargetDiameterNominal(value, this, Settings.Strings);
        }

        private void ValidateTargetDiameter()
        {
            InvalidTargetDiameterString = NPassValidation.TargetDiameter(TargetDiameter, UpperTolerance, LowerTolerance, this, Settings.Strings);
        }

        private void ValidateUpperTolerances()
        {
            // Each validator receives both tolerances. Clearing the other field's message leaves
            // only the message for the field just edited.
            InvalidLowerToleranceString = String.Empty;
            InvalidUpperToleranceString = NPassValidation.UpperTolerance(UpperTolerance, LowerTolerance, Settings.Strings);
        }

        private void ValidateLowerTolerances()
        {
            InvalidUpperToleranceString = String.Empty;
            InvalidLowerToleranceString = NPassValidation.LowerTolerance(UpperTolerance, LowerTolerance, Settings.Strings);
        }

        public void CalculateDiameter()
        {
            // A NaN percentage or a zero nominal falls back to the middle of the band. Each
            // assignment runs the TargetDiameter setter, so its events fire twice per call.
            if ( Double.IsNaN(TargetPercentageFromLowerTolerance) || TargetDiameterNominal == 0)
            {
                TargetDiameter = NPassMath.CalculateTargetDiameterMiddleOfTolerance(TargetDiameterNominal, UpperTolerance, LowerTolerance);
            }
            else
            {
                // Places the target at the stored fraction of the band: nominal 20, lower 0, upper
                // 0.021 and fraction 0.5 give 20.0105.
                TargetDiameter = LowerTolerance + TargetDiameterNominal +
                    TargetPercentageFromLowerTolerance *
                    ((UpperTolerance + TargetDiameterNominal) - (LowerTolerance + TargetDiameterNominal));
            }

            // Round with one more digit than the setting
            TargetDiameter = Math.Round(TargetDiameter, RoundToDigits + 1);
        }

        public void CalculateTargetPercentageFromLowerTolerance()
        {
            // Inverse of CalculateDiameter: the nominal cancels, leaving (target - nominal -
            // lower) / (upper - lower). Equal tolerances with the target on the limit give 0/0 =
            // NaN, which makes the next CalculateDiameter use the middle.
            TargetPercentageFromLowerTolerance = (
                    (TargetDiameter - (LowerTolerance + TargetDiameterNominal)) /
                    ((UpperTolerance + TargetDiameterNominal) - (LowerTolerance + TargetDiameterNominal))
                );
        }

        public void SetTargetWihinToleranceToMiddleOfTolerance()
        {
            // Through the setter, the percentage becomes 0.5 whenever the tolerances differ.
            TargetDiameter = NPassMath.CalculateTargetDiameterMiddleOfTolerance(TargetDiameterNominal, UpperTolerance, LowerTolerance);
        }
    }
}
