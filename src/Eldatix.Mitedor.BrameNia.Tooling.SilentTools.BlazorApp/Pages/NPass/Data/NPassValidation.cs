/*
 * Checks setup inputs, returning a message from the passed NPassStrings when a value breaks a rule
 * and an empty string otherwise. The methods keep no state and share only two limit constants;
 * TargetDiameterNominal and TargetDiameter also read the NPassSetup they are given.
 */
namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.NPass.Data
{
    public static class NPassValidation { 
        /// <summary>
        /// MaximumInitialDiameter also caps the nominal target in TargetDiameterNominal.
        /// </summary>
        private const double MinimumInitialDiameter = 1;
        private const double MaximumInitialDiameter = 10000;

        public static string InitialDiameter(double value, NPassStrings NPassStrings)
        {
            // NaN and 0 count as no entry yet and raise no message; a negative value such as -5 is
            // below 1 and gets the at-least text.
            if(double.IsNaN(value) || value == 0) { return string.Empty; }
            if (value < MinimumInitialDiameter) { return string.Format(NPassStrings.InputValidaton_ValueAtLeast, MinimumInitialDiameter); }
            if (value > MaximumInitialDiameter) { return string.Format(NPassStrings.InputValidaton_ValueAtMost, MaximumInitialDiameter); }
            return string.Empty;
        }

        public static string TargetDiameterNominal(double value, NPassSetup setup, NPassStrings NPassStrings)
        {
            if (double.IsNaN(value) || value == 0) { return string.Empty; }
            // The nominal target must be strictly larger than the measured start: with 40
            // measured, 40 or 39.9 is rejected.
            if (value <= setup.InitialMeasuredDiameter) { return NPassStrings.InputValidaton_Diameter_Target_Nominal_LowerThanMeasured; }
            if (value > MaximumInitialDiameter) { return string.Format(NPassStrings.InputValidaton_ValueAtMost, MaximumInitialDiameter); }
            return string.Empty;
        }

        public static string UpperTolerance(double upperTolerance, double lowerTolerance, NPassStrings NPassStrings)
        {
            if (upperTolerance > lowerTolerance)
            {
                // All good
                return string.Empty;
            }
            // Two equal values warn here even when both are zero.
            if (upperTolerance == lowerTolerance)
            {
                return NPassStrings.InputValidaton_Tolerance_Warning_Equal;
            }
            if (upperTolerance < lowerTolerance)
            {
                return NPassStrings.InputValidaton_Tolerance_Warning_UpperLessThanLower;
            }

            // Reached only when a NaN makes all three comparisons false.
            return string.Empty;
        }        

        public static string LowerTolerance(double upperTolerance, double lowerTolerance, NPassStrings NPassStrings)
        {
            if (upperTolerance > lowerTolerance)
            {
                // All good
                return string.Empty;
            }
            // Equal values whose sum is zero can only be two zeros, which pass here, unlike in
            // UpperTolerance.
            if (upperTolerance == lowerTolerance && upperTolerance+ lowerTolerance != 0)
            {
                return NPassStrings.InputValidaton_Tolerance_Warning_Equal;
            }
            if (upperTolerance < lowerTolerance)
            {
                return NPassStrings.InputValidaton_Tolerance_Warning_LowerMoreThanUpper;
            }

            return string.Empty;            
        }

        public static string TargetDiameter(double value, double upperTolerance, double lowerTolerance, NPassSetup setup, NPassStrings NPassStrings)
        {
            // Accepts values within the inclusive band from nominal plus lower to nominal plus
            // upper; with nominal 50, upper 0.02 and lower -0.01, 50.03 is too high and 49.98 too
            // low.
            if ( (value <= (setup.TargetDiameterNominal + upperTolerance)) 
                && 
                (value >= (setup.TargetDiameterNominal + lowerTolerance)) 
                ) { return string.Empty; }
            
            if (value >= (setup.TargetDiameterNominal + upperTolerance))
            {
                return NPassStrings.InputValidaton_TargetDiameter_TooHigh;
            }

            if (value <= (setup.TargetDiameterNominal + lowerTolerance))
            {
                return NPassStrings.InputValidaton_TargetDiameter_TooLow;
            }

            return string.Empty;
        }
    }
}
