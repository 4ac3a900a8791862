/*
 * A plain property bag for a multi-pass setup. Every member is virtual so NPassSetup can override
 * it, forward it into its own inner instance, and add validation and events. The upper and lower
 * tolerances are offsets from the nominal, and both limits are derived from them on each read
 * rather than stored.
 */
using Eldatix.Mitedor.Common.IsoTolerance;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.NPass.Data
{
    public class NPassSetup_Data
    {
        public virtual int NumberOfPasses { get; set; }
        public virtual double TargetPercentageFromLowerTolerance { get; set; }
        public virtual IList<string> Deviations { get; set; }
        public virtual IList<int> Itgrades { get; set; }
        public virtual int RoundToDigits { get; set; }
        public virtual string RoundToDigitsStringFormater { get; set; }

        public virtual double InitialMeasuredDiameter { get; set; }
        public virtual bool IsWearAndOffsetSelected { get; set; }
        public virtual bool IsRadialWorkflowSelected { get; set; }
        public virtual bool IsNegativeCutsideSelected { get; set; }
        /// <summary>
        /// Starts as an empty collection, so it is not null unless null is assigned.
        /// </summary>
        public virtual ObservableCollection<double> ProgramDiameters { get; set; } = new ObservableCollection<double>();
        public virtual string InvalidInitialMeasuredDiameterString { get; set; }
        public virtual string SelectedDeviation { get; set; }
        public virtual string SelectedItgrade { get; set; }
        /// <summary>
        /// Holds the ISO lookup result, separate from the editable UpperTolerance and
        /// LowerTolerance.
        /// </summary>
        public virtual Tolerance Tolerances { get; set; }
        public virtual double TargetDiameterNominal { get; set; }
        public virtual string InvalidTargetDiameterNominalString { get; set; }
        public virtual string InvalidLowerToleranceString { get; set; }
        public virtual string InvalidUpperToleranceString { get; set; }
        public virtual string InvalidTargetDiameterString { get; set; }
        public virtual double UpperTolerance { get; set; }
        /// <summary>
        /// A nominal of 20 with upper 0.021 gives 20.021; the lower limit works the same way with
        /// LowerTolerance.
        /// </summary>
        public virtual double UpperToleranceLimit { get { return TargetDiameterNominal + UpperTolerance; } }
        public virtual double LowerToleranceLimit { get { return TargetDiameterNominal + LowerTolerance; } }
        
        public virtual double LowerTolerance { get; set; }
        public virtual double TargetDiameter { get; set; }
        public virtual IList<string> DeviationAlternativesFullList { get; set; }
    }
}
