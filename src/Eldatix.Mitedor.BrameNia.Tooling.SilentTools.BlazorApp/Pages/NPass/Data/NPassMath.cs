/*
 * Pure arithmetic for a multi-pass diameter workflow. It derives a target diameter from a nominal
 * value and two tolerance offsets. It splits the remaining gap to that target across passes to
 * give each pass's tool diameter or wear offset, and records how far each measured result
 * deviated. It also maps a measured diameter onto a 0-to-1 position inside the tolerance band for
 * display. The pass methods change the NPassPass they receive and return the same instance. Later
 * passes read the deviation and tool diameter left by the previous pass, so calls follow pass
 * order.
 */
using System;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.NPass.Data
{
    public static class NPassMath
    {

        /// <summary>
        /// Midpoint of the band: nominal 20, upper 0.021 and lower 0 give 20 + 0.0105 = 20.0105.
        /// </summary>
        public static double CalculateTargetDiameterMiddleOfTolerance(double targetDiameterNominal, double upperTolerance, double lowerTolerance)
        {
            return targetDiameterNominal + ((upperTolerance + lowerTolerance) / 2);
        }

        public static NPassSetup CalculateTargetDiameterMiddleOfTolerance(NPassSetup setup)
        {
            // Assigning through the property means an NPassSetup runs its TargetDiameter setter,
            // with its validation and events.
            setup.TargetDiameter = setup.TargetDiameterNominal + ((setup.UpperTolerance + setup.LowerTolerance) / 2);
            return setup;
        }

        public static NPassPass UpdateToolDiameterPassFirst(NPassPass passFirst, int totalPasses)
        {
            // Takes an equal share of the remaining gap: measured 19.5, target 20 and 3 passes
            // give 19.5 + 0.5 / 3 ≈ 19.6667.
            passFirst.ToolDiameterPassThis = passFirst.MeasuredDiameterAfterPassPrevious + ((passFirst.TargetDiameter - passFirst.MeasuredDiameterAfterPassPrevious) / totalPasses);
            return passFirst;
        }

        public static NPassPass UpdateToolDiameterPassN(NPassPass pass, int totalPasses, int N)
        {
            // Divides the remaining gap by the passes still left including this one (totalPasses -
            // N + 1), then subtracts the previous deviation to compensate: measured 19.67, target
            // 20, 3 passes, N = 2 and deviation 0.01 give 19.67 + 0.165 - 0.01 = 19.825.
            pass.ToolDiameterPassThis = pass.MeasuredDiameterAfterPassPrevious + ((pass.TargetDiameter - pass.MeasuredDiameterAfterPassPrevious) / (totalPasses - N + 1)) - pass.DeviationAfterPassPrevious;
            return pass;
        }

        public static NPassPass UpdateToolDiameterPassLast(NPassPass pass)
        {
            // Aims straight at the target, corrected by the previous pass's deviation.
            pass.ToolDiameterPassThis = pass.TargetDiameter - pass.DeviationAfterPassPrevious;
            return pass;
        }

        public static NPassPass UpdateWearOffsetPassFirst(NPassPass pass, int totalPasses, double ProgramDiameterPassFirst)
        {
            pass.WearOffsetPassThis = pass.MeasuredDiameterAfterPassPrevious + ((pass.TargetDiameter - pass.MeasuredDiameterAfterPassPrevious) / (totalPasses)) - ProgramDiameterPassFirst;
            return pass;
        }

        public static NPassPass UpdateWearOffsetPassN(NPassPass pass, int totalPasses, int N, double ProgramDiameterPassN)
        {
            // Here the gap share is added to the previous pass's tool diameter, not to the
            // measured diameter, before the programmed diameter is taken off.
            double Xisa = (((pass.TargetDiameter - pass.MeasuredDiameterAfterPassPrevious) / ((totalPasses) - N + 1))) + (pass.ToolDiameterPassPrevious);
            pass.WearOffsetPassThis = Xisa - ProgramDiameterPassN;
            return pass;
        }

        public static NPassPass UpdateWearOffsetPassLast(NPassPass pass, double ProgramDiameterPassLast)
        {
            // The whole remaining gap goes into the last pass, and the result is expressed
            // relative to the programmed diameter.
            pass.WearOffsetPassThis = (pass.TargetDiameter - pass.MeasuredDiameterAfterPassPrevious) + pass.ToolDiameterPassPrevious - ProgramDiameterPassLast;
            return pass;
        }

        public static NPassPass UpdateDeviationAfterPass(NPassPass pass, bool isFinalPass = false)
        {
            // Deviation is the measured diameter minus the tool diameter used; on the final pass
            // it is overwritten by measured minus target.
            pass.DeviationAfterPassThis = pass.MeasuredDiameterAfterPassThis - pass.ToolDiameterPassThis;

            if (isFinalPass)
            {
                pass.DeviationAfterPassThis = pass.MeasuredDiameterAfterPassThis - pass.TargetDiameter;
            }
            return pass;
        }

        public static double CalculateMarkerPositionTarget(NPassSetup_Data Setup)
        {
            // Fraction of the band where the target sits: 0 at the lower limit and 1 at the upper.
            // Equal tolerances divide by zero.
            return
                (Setup.TargetDiameter - (Setup.TargetDiameterNominal + Setup.LowerTolerance))
                /
                ((Setup.UpperTolerance) - (Setup.LowerTolerance));
        }

        public static double CalculateMarkerPositionResult(NPassSetup_Data Setup, NPassPass Pass)
        {
            // Values out of range are pinned: above the upper limit to 1.0, below the lower limit
            // to -0.0001. Inside the band, nominal 20, lower 0, upper 0.02 and measured 20.005
            // give 0.25.
            if (!IsResultWithinTolerance(Setup, Pass))
            {
                if (Pass.MeasuredDiameterAfterPassPrevious > Setup.TargetDiameterNominal + Setup.UpperTolerance)
                {
                    return 1.0;
                }

                return -0.0001;
            }
            return
                (Pass.MeasuredDiameterAfterPassPrevious - (Setup.TargetDiameterNominal + Setup.LowerTolerance))
                /
                ((Setup.UpperTolerance) - (Setup.LowerTolerance));
        }

        public static double CalculateGraphWithinToleranceAreaWidth(NPassSetup_Data Setup, NPassPass Pass)
        {
            // Outside tolerance the width is the band width over twice the previous deviation's
            // magnitude: a band of 0.02 and a deviation of 0.05 give 0.2. In double arithmetic a
            // zero deviation gives infinity.
            if (!IsResultWithinTolerance(Setup, Pass))
            {
                return
                (Setup.UpperTolerance - Setup.LowerTolerance) / (2 * Math.Abs(Pass.DeviationAfterPassPrevious));
            }
            return 1;

        }

        public static bool IsResultWithinTolerance(NPassSetup_Data Setup, NPassPass Pass)
        {
            // Both limits are inclusive, and the check uses the previous pass's measured diameter.
            if (Pass.MeasuredDiameterAfterPassPrevious < (Setup.TargetDiameterNominal + Setup.LowerTolerance))
            {
                return false;
            }
            if (Pass.MeasuredDiameterAfterPassPrevious > (Setup.TargetDiameterNominal + Setup.UpperTolerance))
            {
                return false;
            }
            return true;
        }

    }
}
