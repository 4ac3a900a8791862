/*
 * Combines a certainty source with an adjustable sensitivity source in a Comparator, and exposes
 * the comparator's boolean result as the in-cut signal.
 */
namespace Eldatix.Mitedor.BrameNia.ClientBackend.SilentTools;

using System;
using Eldatix.Mitedor.Common.Processing;

public class CutDetectionSensitivity : IDisposable
{
    private bool disposedValue;

    private readonly DataSource<double> sensitivity;

    private readonly Comparator inCutDetected;

    public CutDetectionSensitivity(ISingleDataSource<double> inCutCertainty, double initialSensitivity = 1d)
    {
        sensitivity = new DataSource<double>(initialSensitivity);

        // The sensitivity source object is passed in, not its current number, so values set
        // through Sensitivity later feed the same comparator.
        inCutDetected = new Comparator(inCutCertainty, sensitivity, 0, false);
    }

    public ISingleDataSource<bool> InCutDetected => inCutDetected;

    public double Sensitivity
    {
        get
        {
            return sensitivity.Output;
        }

        set
        {
            // Pushes the value into the source instead of storing it; the getter reads the
            // source's Output.
            sensitivity.AddData(value);
        }
    }

    protected virtual void Dispose(bool disposing)
    {
        // disposedValue makes repeated Dispose calls do nothing.
        if (!disposedValue)
        {
            if (disposing)
            {
                inCutDetected.Dispose();
            }

            disposedValue = true;
        }
    }

    public void Dispose()
    {
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }
}
