/*
 * Follows the same pass workflow as the program-change class, but each pass also carries the
 * previous tool diameter and gets a wear offset computed from the setup's program diameters. The
 * constructors do the same work: restore with reattached progress tracking, or seed, calculate and
 * store a new run.
 */
using System.Linq;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.NPass.Data
{
    class NPassData_WearAndOffset : NPassData
    {
        public NPassData_WearAndOffset(NPassData_Data data)
        {
            this.Data = data;
            PassHistory.CollectionChanged += UpdateProgressState;
        }
        public NPassData_WearAndOffset(NPassSetup_Data setup, NPassSettings settings)
        {
            Data = new NPassData_Data();
            Settings = settings;
            Setup = setup;
            TriggerSetupFinished();
            CalculateValuesForPassFirst();
            RunStoreData();
        }

        public override void CalculateValuesForPassFirst()
        {
            NPassMath.UpdateToolDiameterPassFirst(CurrentPass, NumberOfPasses);

            UpdateDeviation();

            // First() throws on an empty sequence, so a new run needs at least one program
            // diameter.
            NPassMath.UpdateWearOffsetPassFirst(CurrentPass, NumberOfPasses, Data.Setup.ProgramDiameters.First());
        }

        public override void TriggerNextPass()
        {
            PassHistory.Add(
                new NPassPass()
                {

                    ToolDiameterPassPrevious = CurrentPass.ToolDiameterPassThis,
                    DeviationAfterPassPrevious = CurrentPass.DeviationAfterPassThis,
                    MeasuredDiameterAfterPassPrevious = CurrentPass.MeasuredDiameterAfterPassThis,
                    TargetDiameter = CurrentPass.TargetDiameter
                });

            if (NumberOfPasses <= CurrentPassNumber)
            {
                NPassMath.UpdateToolDiameterPassLast(CurrentPass);
                // LastOrDefault returns a default value on an empty list instead of throwing.
                NPassMath.UpdateWearOffsetPassLast(CurrentPass, Setup.ProgramDiameters.LastOrDefault());
            }
            else
            {
                NPassMath.UpdateToolDiameterPassN(CurrentPass, NumberOfPasses, CurrentPassNumber);
                // Program diameters are indexed from zero while passes are counted from one, so
                // pass 2 of 4 reads ProgramDiameters[1].
                NPassMath.UpdateWearOffsetPassN(CurrentPass, NumberOfPasses, CurrentPassNumber, Setup.ProgramDiameters[CurrentPassNumber-1]);
            }
            RunStoreData();
        }
    }
}
