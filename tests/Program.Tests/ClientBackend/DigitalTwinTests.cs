/*
 * Saves one machine operation of a component twin to a file and checks that each value sits on the
 * line where the operation loader reads it.
 */
using Eldatix.Mitedor.BrameNia.ClientBackend.DigitalTwin;

namespace Program.Tests.ClientBackend;

public class DigitalTwinTests
{
    [Fact]
    public void ASavedOperationHoldsTheToolCalibrationOnTheLinesTheOperationLoaderReads()
    {
        // ComponentFolderPath is static, so each run points it at a fresh temp folder and the
        // saved file cannot clash with another.
        ComponentTwinLoadSave.ComponentFolderPath = Directory.CreateTempSubdirectory().FullName;
        var calibration = new StrainGaugeCalibration { StrainToForce = [2, 3], StrainToDeflection = [4, 5], StrainToHoledev = [6, 7] };
        var tool = new ToolSense("Bar", calibration) { AccSensitivity = [8, 9] };
        var twin = new ComponentTwin("Shaft", "P1", new WorkpieceMaterial("Steel", 1500, 0.25, 0.5, 0.3, 0.4), 20, 100, 1);
        twin.machineOperations.Add(new MachineOperation("Bore", Tuple.Create(1.0, 2.0), Tuple.Create(3.0, 4.0), tool, new CuttingInsert("CC", 0.4, 7, 80), twin.internalProfile));

        ComponentTwinLoadSave.SaveCurrentOperation(twin);

        // LoadOperation takes every second line: cut files, tool name, the three strain calibrations, acceleration sensitivities, then the insert.
        var lines = File.ReadAllLines(Path.Combine(ComponentTwinLoadSave.ComponentFolderPath, "Shaft_P1_Bore_op.txt"));
        Assert.Equal(["", "Bar", "2;3", "4;5", "6;7", "8;9"], Enumerable.Range(0, 6).Select(i => lines[2 * i + 1]));
        Assert.StartsWith("CC;", lines[13]);
    }
}
