/*
 * Calculates each pass from tool diameters only. One constructor restores saved state and
 * reattaches progress tracking. The other starts a new run from setup and settings: it seeds the
 * first pass, calculates it and stores the result.
 */
namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.NPass.Data
{
    public class NPassData_ProgramChange : NPassData
    {
        public NPassData_ProgramChange(NPassData_Data data)
        {
            this.Data = data;
            // This constructor skips TriggerSetupFinished, so the handler is attached here to keep
            // ProgressState updated for the restored history.
            PassHistory.CollectionChanged += UpdateProgressState;
        }
        public NPassData_ProgramChange(NPassSetup_Data setup, NPassSettings settings)
        {
            this.Data = new NPassData_Data();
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
        }

        public override void TriggerNextPass()
        {
            // Adding first makes the new pass current and carries over the previous deviation,
            // measurement and target; the Add also triggers a progress update and one StoreData
            // call.
            PassHistory.Add(
                new NPassPass()
                {
                    DeviationAfterPassPrevious = CurrentPass.DeviationAfterPassThis,
                    MeasuredDiameterAfterPassPrevious = CurrentPass.MeasuredDiameterAfterPassThis,
                    TargetDiameter = CurrentPass.TargetDiameter
                });

            // Once the count reaches NumberOfPasses, the last-pass formula applies, for example at
            // pass 3 of 3; pass 2 of 3 uses the intermediate formula with number 2.
            if (NumberOfPasses <= CurrentPassNumber)
            {
                NPassMath.UpdateToolDiameterPassLast(CurrentPass);
            }
            else
            {
                NPassMath.UpdateToolDiameterPassN(CurrentPass, NumberOfPasses ,CurrentPassNumber);
            }

            RunStoreData();
        }
    }
}
