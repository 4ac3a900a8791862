using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.NPass.Data;

namespace Program.Tests.Pages;

public class NPassTests
{
    [Fact]
    public void ProgramChangeSplitsTheStockAndCorrectsTheLastPassByTheMeasuredDeviation()
    {
        var setup = new NPassSetup_Data { NumberOfPasses = 2, InitialMeasuredDiameter = 40, TargetDiameter = 50 };
        var npass = new NPassData_ProgramChange(setup, new NPassSettings());

        Assert.Equal(45, npass.CurrentPass.ToolDiameterPassThis, 9);

        npass.UpdateMeasuredDiameter(44.9);
        Assert.Equal(-0.1, npass.CurrentPass.DeviationAfterPassThis, 9);

        npass.TriggerNextPass();
        Assert.Equal(50.1, npass.CurrentPass.ToolDiameterPassThis, 9);

        npass.UpdateMeasuredDiameter(50.02);
        Assert.Equal(0.02, npass.CurrentPass.DeviationAfterPassThis, 9);
        Assert.Equal(NPassProgressState.Pass, npass.ProgressState);
    }
}
