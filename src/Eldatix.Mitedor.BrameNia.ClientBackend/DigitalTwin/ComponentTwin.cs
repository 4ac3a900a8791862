/*
 * Holds one component's twin: its name, part number, start dimensions, material, an internal
 * profile along z, reference part names and machine operations; the constructor seeds a uniform
 * profile at half the minimum diameter.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Eldatix.Mitedor.Common.Extensions;
using Eldatix.Mitedor.BrameNia.Tooling.SignalProcessing;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.DigitalTwin;

public class ComponentTwin
{
    public string ComponentName { get; set; }
    public string PartNo { get; set; }
    /// <summary>
    /// Item1 is the component length and Item2 the minimum diameter.
    /// </summary>
    public Tuple<double, double> WorkPieceStartDimension { get; set; }
    public WorkpieceMaterial material;
    /// <summary>
    /// Item1 holds the z positions and Item2 the matching x values, which start at minDia / 2.
    /// </summary>
    public Tuple<double[], double[]> internalProfile;
    public List<string> referenceParts;
    public List<MachineOperation> machineOperations;
    public ComponentTwin(string name, string part, WorkpieceMaterial materialtype, double minDia, double componentLength, double zResolution)
    {
        ComponentName = name;
        PartNo = part;
        material = materialtype;
        WorkPieceStartDimension = new Tuple<double, double>(componentLength, minDia);
        
        if (name != "" && zResolution > 0)
        {
            // A length of 100 with a resolution of 0.3 gives floor(333.3) = 333 profile points.
            int zPos = Convert.ToInt32(Math.Floor(componentLength / zResolution));

            double[] xPos = new double[zPos];
            xPos.Populate(minDia / 2);

            double[] zVector = SignalProcessingFunctionsDT.BuildLinearArray(0, zPos, zResolution);
            internalProfile = new Tuple<double[], double[]>(zVector, xPos);
        }
        else 
        {
            // With an empty name or a non-positive resolution, a two-point profile at resolution 1
            // is built instead.
            int zPos = 2;
            zResolution = 1;

            double[] xPos = new double[zPos];
            xPos.Populate(minDia / 2);

            double[] zVector = SignalProcessingFunctionsDT.BuildLinearArray(0, zPos, zResolution);
            internalProfile = new Tuple<double[], double[]>(zVector, xPos);
           }


        referenceParts = new List<string>();
        machineOperations = new List<MachineOperation>();


    }


}
