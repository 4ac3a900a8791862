using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Eldatix.Mitedor.Common;

namespace Eldatix.Mitedor.BrameNia.Tooling;

/// <summary>
/// Updates the firmware of a tool to the bundled one, step by step. Created by <see cref="Tool.PrepareFirmwareUpdateAsync"/>.
/// </summary>
public class FirmwareUpdater
{
    private readonly Tool tool;
    private int currentStep;

    internal FirmwareUpdater(Tool tool)
    {
        this.tool = tool;
    }

    /// <summary>
    /// The names of the steps of the update.
    /// </summary>
    public List<string> Steps { get; set; } = new List<string>();

    /// <summary>
    /// The folder where the snapshots of the tool are saved before the update; no snapshot when empty.
    /// </summary>
    public string LocalAppFolder { get; set; }

    public event EventHandler<ValueChangedEventArgs<int>> CurrentStepChanged;

    public int CurrentStep
    {
        get => currentStep;
        set
        {
            if (currentStep != value)
            {
                var e = new ValueChangedEventArgs<int>(currentStep, value);
                currentStep = value;
                CurrentStepChanged?.Invoke(this, e);
            }
        }
    }

    public Task<bool> UpdateToBundledAsync(CancellationToken cancellationToken, string encryptionKeyInput, IProgress<double> currentProgress = null, IProgress<double> totalProgress = null)
    {
        return tool.UpdateFirmwareToBundledAsync(this, cancellationToken, encryptionKeyInput, currentProgress, totalProgress);
    }
}
