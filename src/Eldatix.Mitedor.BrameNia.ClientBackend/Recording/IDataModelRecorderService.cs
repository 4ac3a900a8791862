/*
 * Records a tool's data into a BrameNiaDataModel between a start and a stop call. Start variants
 * take additional or specific recording values, given as strings, Guids or data description
 * bundles; stopping returns the model and takes either an optional process id or a connection id.
 * Recording and auto-record state are readable both directly and as observables, and points of
 * interest, process statuses, external events and the cut state can be fed in.
 */
using System;
using System.Threading.Tasks;
using Eldatix.Mitedor.BrameNia.ClientBackend.ProcessMetadata;
using Eldatix.Mitedor.BrameNia.Tooling;
using Eldatix.Mitedor.BrameNia.Tooling.DataModel;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.Recording;

public interface IDataModelRecorderService
{
    bool IsRecording { get; }
    IObservable<bool> IsRecordingObservable { get; }
    bool IsAutoRecordPending { get; }
    IObservable<bool> IsAutoRecordPendingObservable { get; }
    DateTime StartRecordingTime { get; }
    ProcessMetadataService MetadataService { get; }
    Task StartRecordingAsync(IToolRepresentation tool, string purposeId);
    Task StartRecordingWithAdditionalValuesAsync(IToolRepresentation tool, string purposeId, params string[] additionalRecordingValues);
    Task StartRecordingWithAdditionalValuesGuidAsync(IToolRepresentation tool, string purposeId, params Guid[] additionalRecordingValues);
    Task StartRecordingWithSpecificValuesAsync(IToolRepresentation tool, string purposeId, params string[] specificRecordingValues);
    Task StartRecordingWithSpecificValuesGuidAsync(IToolRepresentation tool, string purposeId, params Guid[] specificRecordingValues);
    Task StartRecordingWithAdditionalDataDescriptionsAsync(IToolRepresentation tool, string purposeId, params DataSourceDescriptionBundle[] additionalRecordingValues);
    Task StartRecordingWithSpecificDataDescriptionsAsync(IToolRepresentation tool, string purposeId, params DataSourceDescriptionBundle[] specificRecordingValues);
    /// <summary>
    /// StopRecordingAsync() with no arguments binds here, since the other overload has no default
    /// for connectionId; a bare null is ambiguous between the two and needs a cast.
    /// </summary>
    Task<BrameNiaDataModel> StopRecordingAsync(string? processId = null);
    /// <exception cref="ArgumentException">Thrown if cannot find backend for given connection</exception>
    /// <param name="connectionId">ID of connection</param>
    Task<BrameNiaDataModel> StopRecordingAsync(Guid? connectionId, bool isInputRequired = true, bool requestConfirmation = false);
    void CopyFromMetadataPreset(ProcessMetadataPreset preset);
    Tooling.DataModel.ProcessMetadata GetProcessMetadata();
    void AddPointOfInterest(PointOfInterest pointOfInterest);
    void AddProcessStatus(PointOfInterest pointOfInterest);
    void AddExternalServiceEvent(PointOfInterest pointOfInterest);
    void SetInCutState(bool inCut);
    void StartAutoRecordRequest(IToolRepresentation tool);
    void StopAutoRecordRequest();
    void StartAutoStopRecordingRequest(int? seconds = null);
    void StopAutoStopRecordingRequest();
}
