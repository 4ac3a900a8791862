using System;
using System.Collections.Generic;
using System.Linq;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.DigitalTwin;

/// <summary>
/// Sensor signals of a machine operation, one entry per spindle revolution.
/// </summary>
public class SensorData
{
    public List<double> Time { get; } = [];

    public List<Tuple<double, double>> Strain { get; } = [];

    public List<Tuple<double[], double[]>> Acceleration { get; } = [];
}

/// <summary>
/// One turning operation on a component: the insert follows the machine positions, one per spindle revolution, and
/// cuts the internal profile of the work piece (axial positions and radii) wherever its edge reaches beyond it.
/// </summary>
public class MachineOperation
{
    // Radial force above which the tool counts as cutting, in N.
    private const double InCutForceLimit = 10.0;

    public string Name { get; set; }
    public Tuple<double, double> ToolOffset { get; set; }
    public Tuple<double, double> WorkPieceOffset { get; set; }
    public ToolSense tool;
    public CuttingInsert insert;
    public MachineData machineData = new();
    public SensorData sensorData = new();
    public List<string> cutFileNames = [];
    public List<Tuple<double, double>> probingProfile = [];

    /// <summary>Depth of cut and axial feed of each revolution.</summary>
    public List<Tuple<double, double>> Chipgeometry = [];

    public Tuple<double[], double[]> machinedProfile;
    public DateTime StartTime { get; set; }

    private Tuple<double, double> insertPosition = new(0, 0);

    public MachineOperation(string name, Tuple<double, double> toolOffset, Tuple<double, double> workPieceOffset, ToolSense tool, CuttingInsert insert, Tuple<double[], double[]> startProfile)
    {
        Name = name;
        ToolOffset = toolOffset;
        WorkPieceOffset = workPieceOffset;
        this.tool = tool;
        this.insert = insert;
        machinedProfile = new Tuple<double[], double[]>(startProfile.Item1, (double[])startProfile.Item2.Clone());
    }

    /// <returns>The diameter of the machined profile at an axial position.</returns>
    public double TwinDiameter(double z)
    {
        var (positions, radius) = (machinedProfile.Item1, machinedProfile.Item2);
        int index = Math.Clamp(Array.BinarySearch(positions, z) is int i && i < 0 ? ~i : i, 0, radius.Length - 1);
        return 2 * radius[index];
    }

    /// <returns>The position (axial, radial) of the insert tip in the last revolution cut.</returns>
    public Tuple<double, double> InsertPosition() => insertPosition;

    /// <summary>
    /// Cuts the profile with the insert at the machine position of a revolution, the last one with sensor data if none is given.
    /// </summary>
    public void CutFromProfile(int? revolution = null)
    {
        int i = revolution ?? sensorData.Time.Count - 1;
        if (i < 0 || i >= machineData.PositionHistory.Count)
        {
            return;
        }

        var previousZ = insertPosition.Item1;
        var position = machineData.PositionHistory[i];
        insertPosition = new Tuple<double, double>(position.Item1 + ToolOffset.Item1 - WorkPieceOffset.Item1, position.Item2 + ToolOffset.Item2 - WorkPieceOffset.Item2);

        if (insert.Profile is null)
        {
            insert.CreateProfile(insert.NoseRadius / 10);
        }

        var (z, radius) = (machinedProfile.Item1, machinedProfile.Item2);
        double depth = 0;
        for (int k = 0; k < insert.Profile!.Item1.Length; k++)
        {
            double edgeZ = insertPosition.Item1 + insert.Profile.Item1[k];
            double edgeRadius = insertPosition.Item2 - insert.Profile.Item2[k];
            int index = Array.BinarySearch(z, edgeZ);
            index = index < 0 ? ~index : index;
            if (index < z.Length && edgeRadius > radius[index])
            {
                depth = Math.Max(depth, edgeRadius - radius[index]);
                radius[index] = edgeRadius;
            }
        }

        while (Chipgeometry.Count < i)
        {
            Chipgeometry.Add(new Tuple<double, double>(0, 0));
        }
        var chip = new Tuple<double, double>(depth, i == 0 ? 0 : Math.Abs(insertPosition.Item1 - previousZ));
        if (Chipgeometry.Count == i)
            Chipgeometry.Add(chip);
        else
            Chipgeometry[i] = chip;
    }

    /// <returns>Whether the insert removed material in a revolution, the last one with sensor data if none is given.</returns>
    public bool InCutChip(int? revolution = null)
    {
        int i = revolution ?? sensorData.Time.Count - 1;
        return i >= 0 && i < Chipgeometry.Count && Chipgeometry[i].Item1 > 0;
    }

    /// <returns>Whether the radial force from the strain of a revolution, the last one if none is given, shows a cut.</returns>
    public bool InCutForce(int? revolution = null)
    {
        int i = revolution ?? sensorData.Strain.Count - 1;
        if (i < 0 || i >= sensorData.Strain.Count)
        {
            return false;
        }

        var strain = sensorData.Strain[i];
        var toForce = tool.StrainCalibration.StrainToForce;
        return Math.Sqrt(Math.Pow(strain.Item1 * toForce[1], 2) + Math.Pow(strain.Item2 * toForce[2], 2)) > InCutForceLimit;
    }

    /// <returns>The first revolution in cut, or the number of revolutions if none is.</returns>
    public int CutStart()
    {
        int count = sensorData.Time.Count;
        return Enumerable.Range(0, count).FirstOrDefault(i => InCutChip(i) || InCutForce(i), count);
    }
}
