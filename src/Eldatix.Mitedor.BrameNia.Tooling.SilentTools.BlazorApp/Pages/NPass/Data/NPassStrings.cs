/*
 * Holds named texts as settable properties, each starting as an empty string until it is assigned.
 * NPassValidation returns some of these texts directly as messages and uses
 * InputValidaton_ValueAtLeast and InputValidaton_ValueAtMost as format patterns.
 */
namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.NPass.Data
{
    public class NPassStrings
    {
        /// <summary>
        /// The empty-string initialisers mean an unassigned text is never null, so it can be shown
        /// or passed to string.Format without a null check.
        /// </summary>
        public string Diameter_Initial_Measured { get; set; } = string.Empty;
        public string Diameter_Target_Nominal { get; set; } = string.Empty;
        public string Diameter_Target { get; set; } = string.Empty;
        public string ISOTolerances { get; set; } = string.Empty;
        public string Tolerance_Upper { get; set; } = string.Empty;
        public string Tolerance_Lower { get; set; } = string.Empty;
        public string CenterInTolerance { get; set; } = string.Empty;

        public string Start { get; set; } = string.Empty;
        public string Pass { get; set; } = string.Empty;
        public string Diameter_Target_Calculated { get; set; } = string.Empty;
        public string Diameter_Measured { get; set; } = string.Empty;
        public string Deviation { get; set; } = string.Empty;
        public string Limit { get; set; } = string.Empty;
        public string Deviation_Diametrical { get; set; } = string.Empty;
        public string Diameter_Final { get; set; } = string.Empty;
        public string Next { get; set; } = string.Empty;
        public string Restart { get; set; } = string.Empty;
        public string Reset { get; set; } = string.Empty;
        public string ResetMessage { get; set; } = string.Empty;
        public string RestartMessage { get; set; }= string.Empty;
        public string Result { get; set; }= string.Empty;
        public string Close { get; set; }= string.Empty;
        public string PleaseVerify { get; set; }= string.Empty;
        public string PassHistory { get; set; }= string.Empty;
        public string SetupInformation {
            get; set; 
        }= string.Empty;
        public string TitleSetup { get; set; }= string.Empty;

        /// <summary>
        /// Returned as-is by NPassValidation.TargetDiameter when the value lies above or below the
        /// band of nominal plus tolerances.
        /// </summary>
        public string InputValidaton_TargetDiameter_TooHigh { get; set; } = string.Empty;
        public string InputValidaton_TargetDiameter_TooLow { get; set; } = string.Empty;
        public string InputValidaton_Tolerance_Warning_Equal { get; set; }= string.Empty;
        /// <summary>
        /// LowerMoreThanUpper is chosen by NPassValidation.LowerTolerance and UpperLessThanLower by
        /// UpperTolerance, both for the same condition of upper below lower.
        /// </summary>
        public string InputValidaton_Tolerance_Warning_LowerMoreThanUpper { get; set; }= string.Empty;
        public string InputValidaton_Tolerance_Warning_UpperLessThanLower { get; set; }= string.Empty;
        /// <summary>
        /// Returned by NPassValidation.TargetDiameterNominal when the nominal target is at or below
        /// the setup's initial measured diameter.
        /// </summary>
        public string InputValidaton_Diameter_Target_Nominal_LowerThanMeasured { get; set; }= string.Empty;
        public string InputValidaton_NotValidInput { get; set; }= string.Empty;
        /// <summary>
        /// Passed to string.Format with the limit as its only argument, so a {0} placeholder
        /// receives 10000 here and 1 in ValueAtLeast.
        /// </summary>
        public string InputValidaton_ValueAtMost { get; set; }= string.Empty;
        public string InputValidaton_ValueAtLeast { get; set; }= string.Empty;

        public string ProgrammedDiameter_Pass { get; set; }= string.Empty;
        public string ProgrammedDiameters { get; set; }= string.Empty;
        public string CutSide { get; set; }= string.Empty;
        public string Workflow_Diametrical { get; set; }= string.Empty;
        public string Workflow_Radial { get; set; }= string.Empty;

        public string DiametricalWearOffsetForPass { get; set; }= string.Empty;
        public string RadialWearOffsetForPass { get; set; }= string.Empty;
        public string WearOffset { get; set; }= string.Empty;
        public string WearAndOffsetAdjustment { get; set; }= string.Empty;
        public string ProgramChange { get; set; }= string.Empty;
        public string ForPass { get; set; }= string.Empty;
        public string TargetForThisPass { get; set; }= string.Empty;
        public string MeasureDiameterAfterCut { get; set; }= string.Empty;
        public string TargetDiameter { get; set; }= string.Empty;

        /// <summary>
        /// Has no body because every property is already set by its initialiser.
        /// </summary>
        public NPassStrings()
        {
        }
    }
}
