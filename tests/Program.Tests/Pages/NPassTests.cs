/*
 * Tests that the n-pass plan splits the stock removal across passes, corrects later passes by the
 * measured deviation, takes its tolerances from the ISO hole deviations, and that the page's reset
 * clears the measured diameter kept in AppState. The first three tests drive
 * NPassData_ProgramChange directly. Each of them alternates UpdateMeasuredDiameter and
 * TriggerNextPass, and that order moves the plan on. The page test starts the program, so the
 * collection keeps it apart from the other tests that start it.
 */
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.NPass;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.NPass.Data;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.SilentToolsPlus;
using Program.Tests.App;

namespace Program.Tests.Pages;

// The page test starts the program's services, which share static state: one test at a time.
[Collection("The program")]
public class NPassTests
{
    [Fact]
    public void ProgramChangeSplitsTheStockAndCorrectsTheLastPassByTheMeasuredDeviation()
    {
        // Two passes from 40 to 50: the first pass covers half the stock, 40 + (50 - 40) / 2 = 45.
        var setup = new NPassSetup_Data { NumberOfPasses = 2, InitialMeasuredDiameter = 40, TargetDiameter = 50 };
        var npass = new NPassData_ProgramChange(setup, new NPassSettings());

        Assert.Equal(45, npass.CurrentPass.ToolDiameterPassThis, 9);

        // Measuring 44.9 after a planned 45 leaves a deviation of 44.9 - 45 = -0.1.
        npass.UpdateMeasuredDiameter(44.9);
        Assert.Equal(-0.1, npass.CurrentPass.DeviationAfterPassThis, 9);

        npass.TriggerNextPass();
        // The last pass aims at the target less the deviation: 50 - (-0.1) = 50.1.
        Assert.Equal(50.1, npass.CurrentPass.ToolDiameterPassThis, 9);

        npass.UpdateMeasuredDiameter(50.02);
        Assert.Equal(0.02, npass.CurrentPass.DeviationAfterPassThis, 9);
        // Measuring the last pass does not finish the plan; only TriggerNextPass moves it on.
        Assert.Equal(NPassProgressState.Pass, npass.ProgressState);
    }

    [Fact]
    public void AMiddlePassStepsTowardTheTargetByTheShareOfTheRemainingPasses()
    {
        // Four passes over 8 mm of stock: the first pass steps 8 / 4 = 2, to 42.
        var setup = new NPassSetup_Data { NumberOfPasses = 4, InitialMeasuredDiameter = 40, TargetDiameter = 48 };
        var npass = new NPassData_ProgramChange(setup, new NPassSettings());

        Assert.Equal(42, npass.CurrentPass.ToolDiameterPassThis, 9);

        npass.UpdateMeasuredDiameter(42);
        npass.TriggerNextPass();
        // From the measured 42, the 6 mm left over three remaining passes gives a step of 2, to
        // 44.
        Assert.Equal(44, npass.CurrentPass.ToolDiameterPassThis, 9);
    }

    [Fact]
    public void TheSetupOffersTheIsoHoleDeviationsAndItsPlanRunsOverThreePasses()
    {
        // No number of passes is set here, yet the test expects the plan to run over three.
        var setup = new NPassSetup(new NPassSettings()) { InitialMeasuredDiameter = 47, TargetDiameterNominal = 50 };
        setup.SelectedDeviation = "H";
        setup.SelectedItgrade = "7";

        Assert.Contains("H", setup.Deviations);
        // Every deviation that is offered must be one of the full list.
        Assert.Subset(setup.DeviationAlternativesFullList.ToHashSet(), setup.Deviations.ToHashSet());
        Assert.Equal((0.025, 0.0), (setup.UpperTolerance, setup.LowerTolerance)); // H7 over 40-50 mm

        var npass = new NPassData_ProgramChange(setup, setup.Settings);
        // The target comes from the nominal and the selected tolerance, so the expected first step
        // uses setup.TargetDiameter and not the nominal 50.
        Assert.Equal(47 + (setup.TargetDiameter - 47) / 3, npass.CurrentPass.ToolDiameterPassThis, 9);
        for (int pass = 1; pass <= 3; pass++)
        {
            Assert.Equal((NPassProgressState.Pass, pass), (npass.ProgressState, npass.CurrentPassNumber));
            // Measuring exactly the planned diameter leaves no deviation, so each pass stays on
            // the plain plan.
            npass.UpdateMeasuredDiameter(npass.CurrentPass.ToolDiameterPassThis);
            npass.TriggerNextPass();
        }
        Assert.Equal(NPassProgressState.Finish, npass.ProgressState);
    }

    [Fact]
    public async Task AResetSetupDropsTheMeasuredDiameterKeptFromTheLastVisit()
    {
        // The app gets a storage folder of its own and is disposed when the test ends.
        var app = TheProgram.CreateApp(Directory.CreateTempSubdirectory().FullName);
        await using var _ = app;
        // Set before rendering, so the page finds it when it loads.
        app.Services.GetRequiredService<AppState>().NPassMeasuredDiameter = 40;
        using var context = TheProgram.CreateContext(app);

        var page = context.Render<NPass>();
        // The page loads asynchronously, so the value is awaited rather than read once.
        page.WaitForAssertion(() => Assert.Equal(40, page.FindComponent<NPass_InputField>().Instance.InputValue));

        await page.InvokeAsync(page.Instance.NPassData_ResetNPassEvent);
        page.WaitForAssertion(() => Assert.Equal(0, page.FindComponent<NPass_InputField>().Instance.InputValue));
    }
}
