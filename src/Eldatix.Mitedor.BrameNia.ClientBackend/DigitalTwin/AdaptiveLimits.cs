/*
 * Builds three derived twins (median, average and a spread twin) from a component's reference
 * parts. Each reference part is loaded again, and for every machine operation the parts' signals
 * are first aligned to the earliest cut start and then cut to the shortest length, so that sample
 * indices match across parts. Per-timestamp statistics across the parts then fill new sensor data,
 * which replaces the sensor data of that operation in each of the three twins loaded from the
 * first reference part.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reactive.Linq;
using Eldatix.Mitedor.BrameNia.Tooling.SignalProcessing;


namespace Eldatix.Mitedor.BrameNia.ClientBackend.DigitalTwin;

public class AdaptiveLimits
{
    /// <summary>
    /// All three twins stay null when the component has no reference parts.
    /// </summary>
    public ComponentTwin medianTwin;
    public ComponentTwin averageTwin;
    public ComponentTwin sigmaTwin;
    public AdaptiveLimits(ComponentTwin component)
    {
        int nParts = component.referenceParts.Count;

        if (nParts > 0)
        {
            medianTwin = ComponentTwinLoadSave.LoadComponent(component.ComponentName, component.referenceParts[0],"");
            averageTwin = ComponentTwinLoadSave.LoadComponent(component.ComponentName, component.referenceParts[0], "");
            sigmaTwin = ComponentTwinLoadSave.LoadComponent(component.ComponentName, component.referenceParts[0], "");
            
            int nOps;
            int nTimestamps;
            int minTs;

            SensorData SensorDataMedian = new SensorData();
            SensorData SensorDataAverage = new SensorData();
            SensorData SensorDataSigma = new SensorData();
            
            // Scratch arrays with one slot per reference part, refilled at every timestamp before
            // the statistics are taken.
            double[] strainx = new double[nParts];
            double[] strainz = new double[nParts];
            double[] times = new double[nParts];

            //Create array with current component twins, needed to shrink
            //time signals to same number of data points.
            List<ComponentTwin> tempComponents = new List<ComponentTwin>();
            for (int i=0;i< nParts; i++)
            {
                tempComponents.Add((ComponentTwinLoadSave.LoadComponent(component.ComponentName, component.referenceParts[i], "")));
            }

            //Build new twin

            nOps = tempComponents[0].machineOperations.Count;

            // The operation count comes from the first part, and every other part is indexed with
            // the same op, so each part needs at least that many operations.
            for (int op = 0; op < nOps; op++)
            {
                SensorDataMedian = new SensorData();
                SensorDataAverage = new SensorData();
                SensorDataSigma = new SensorData();

                // The smallest cut start index over all parts becomes the common alignment point
                // for this operation.
                int minCutStart = tempComponents[0].machineOperations[op].CutStart();

                for (int part = 1; part < nParts; part++)
                {
                    var machOpTemp = tempComponents[part].machineOperations[op];
                    minCutStart = Math.Min(minCutStart, machOpTemp.CutStart());
                }

                for (int part = 0; part < nParts; part++)
                {
                    var machOpTemp = tempComponents[part].machineOperations[op];

                    // With cut starts 120, 100 and 105 this removes 20, 0 and 5 leading samples,
                    // so every part's cut start lands at index 100.
                    int diffStart = machOpTemp.CutStart() - minCutStart;

                    // All five lists lose the same leading count to stay index-aligned, and each
                    // must hold at least diffStart entries or RemoveRange throws.
                    machOpTemp.sensorData.Time.RemoveRange(0, diffStart);
                    machOpTemp.sensorData.Strain.RemoveRange(0, diffStart);
                    machOpTemp.sensorData.Acceleration.RemoveRange(0, diffStart);

                    machOpTemp.machineData.TimeHistory.RemoveRange(0, diffStart);
                    machOpTemp.machineData.PositionHistory.RemoveRange(0, diffStart);

                }

                // After the start alignment, lengths can still differ, so the tail is trimmed to
                // the shortest part: lengths 500, 480 and 495 give minTs 480 and remove 20, 0 and
                // 15 samples from the end.
                minTs = tempComponents[0].machineOperations[op].sensorData.Time.Count;
                for (int part = 1; part < nParts; part++)
                {
                    var machOpTemp = tempComponents[part].machineOperations[op];
                    minTs = Math.Min(minTs, machOpTemp.sensorData.Time.Count);
                }

                for (int part = 0; part < nParts; part++)
                {
                    var machOpTemp = tempComponents[part].machineOperations[op];
                    int diffTs = machOpTemp.sensorData.Time.Count - minTs;
                    machOpTemp.sensorData.Time.RemoveRange(minTs, diffTs);
                    machOpTemp.sensorData.Strain.RemoveRange(minTs, diffTs);
                    machOpTemp.sensorData.Acceleration.RemoveRange(minTs, diffTs);

                    machOpTemp.machineData.TimeHistory.RemoveRange(minTs, diffTs);
                    machOpTemp.machineData.PositionHistory.RemoveRange(minTs, diffTs);

                }


                // After the trimming every part has minTs samples, so the first part's count holds
                // for all of them.
                nTimestamps = tempComponents[0].machineOperations[op].sensorData.Time.Count;

                // For each aligned sample index, one time and one strain pair are gathered per
                // part, and statistics are then taken across the parts.
                for (int ts = 0; ts < nTimestamps; ts++)
                {
                    for (int part = 0; part < nParts; part++)
                    {
                        times[part] = tempComponents[part].machineOperations[op].sensorData.Time[ts];
                        strainx[part] = tempComponents[part].machineOperations[op].sensorData.Strain[ts].Item1;
                        strainz[part] = tempComponents[part].machineOperations[op].sensorData.Strain[ts].Item2;
                    }
                    SensorDataMedian.Time.Add(SignalProcessingFunctionsDT.SimpleMedian(times));
                    SensorDataMedian.Strain.Add(new Tuple<double, double>(SignalProcessingFunctionsDT.SimpleMedian(strainx),
                    SignalProcessingFunctionsDT.SimpleMedian(strainz)));

                    // Only Item1 of SimpleAverage's result goes into the average twin.
                    SensorDataAverage.Time.Add(SignalProcessingFunctionsDT.SimpleAverage(times).Item1);
                    SensorDataAverage.Strain.Add(new Tuple<double, double>(SignalProcessingFunctionsDT.SimpleAverage(strainx).Item1, SignalProcessingFunctionsDT.SimpleAverage(strainz).Item1));

                    // The spread twin reuses the median time and takes Item2 of SimpleAverage's
                    // result for both strain axes; acceleration isn't filled for any of the three
                    // twins.
                    SensorDataSigma.Time.Add(SignalProcessingFunctionsDT.SimpleMedian(times));
                    SensorDataSigma.Strain.Add(new Tuple<double, double>(SignalProcessingFunctionsDT.SimpleAverage(strainx).Item2,
                        SignalProcessingFunctionsDT.SimpleAverage(strainz).Item2));
                }

                // Only the sensor data is replaced, and the machine data of each twin is left as
                // loaded.
                medianTwin.machineOperations[op].sensorData = SensorDataMedian;
                averageTwin.machineOperations[op].sensorData = SensorDataAverage;
                sigmaTwin.machineOperations[op].sensorData = SensorDataSigma;
            }
        }


    }
}
