using Eldatix.Mitedor.BrameNia.ClientBackend.ProcessMetadata;
using Eldatix.Mitedor.BrameNia.ClientBackend.Recording;
using Eldatix.Mitedor.BrameNia.Tooling.DataModel;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.SilentTools.Mock;

public class MockDataModelRecorderService : IDataModelRecorderService
{
    public bool IsRecording => throw new NotImplementedException();

    public IObservable<bool> IsRecordingObservable => throw new NotImplementedException();

    public DateTime StartRecordingTime => throw new NotImplementedException();

    public bool IsAutoRecordPending => throw new NotImplementedException();

    public IObservable<bool> IsAutoRecordPendingObservable => throw new NotImplementedException();

    /// <summary>
    /// This is an explicit interface implementation, so a MockDataModelRecorderService variable
    /// does not expose MetadataService; only an interface reference does.
    /// </summary>
    ProcessMetadataService IDataModelRecorderService.MetadataService => throw new NotImplementedException();

    public void AddExternalServiceEvent(PointOfInterest pointOfInterest)
    {
        throw new NotImplementedException();
    }

    public void AddPointOfInterest(PointOfInterest pointOfInterest)
    {
        throw new NotImplementedException();
    }

    public void AddProcessStatus(PointOfInterest pointOfInterest)
    {
        throw new NotImplementedException();
    }

    public void SetInCutState(bool inCut)
    {
        throw new NotImplementedException();
    }

    public void StartAutoRecordRequest(IToolRepresentation tool)
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// The default of 30 only applies when a caller leaves out the argument; passing null
    /// explicitly is still allowed by the nullable type.
    /// </summary>
    public void StartAutoStopRecordingRequest(int? seconds = 30)
    {
        throw new NotImplementedException();
    }

    public Task StartRecordingAsync(IToolRepresentation tool)
    {
        throw new NotImplementedException();
    }

    public Task StartRecordingAsync(IToolRepresentation tool, string purposeId)
    {
        throw new NotImplementedException();
    }

    public Task StartRecordingWithAdditionalDataDescriptionsAsync(IToolRepresentation tool, string purposeId, params DataSourceDescriptionBundle[] additionalRecordingValues)
    {
        throw new NotImplementedException();
    }

    public Task StartRecordingWithAdditionalValuesAsync(IToolRepresentation tool, string purposeId, params string[] additionalRecordingValues)
    {
        throw new NotImplementedException();
    }

    public Task StartRecordingWithAdditionalValuesGuidAsync(IToolRepresentation tool, string purposeId, params Guid[] additionalRecordingValues)
    {
        throw new NotImplementedException();
    }

    public Task StartRecordingWithSpecificDataDescriptionsAsync(IToolRepresentation tool, string purposeId, params DataSourceDescriptionBundle[] specificRecordingValues)
    {
        throw new NotImplementedException();
    }

    public Task StartRecordingWithSpecificValuesAsync(IToolRepresentation tool, string purposeId, params string[] specificRecordingValues)
    {
        throw new NotImplementedException();
    }

    public Task StartRecordingWithSpecificValuesGuidAsync(IToolRepresentation tool, string purposeId, params Guid[] specificRecordingValues)
    {
        throw new NotImplementedException();
    }

    public void StopAutoRecordRequest()
    {
        throw new NotImplementedException();
    }

    public void StopAutoStopRecordingRequest()
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// This public overload is separate from the two explicit StopRecordingAsync overloads below; a
    /// call that passes only bools binds here.
    /// </summary>
    public Task<BrameNiaDataModel> StopRecordingAsync(bool isInputRequired = true, bool requestConfirmation = false)
    {
        throw new NotImplementedException();
    }

    void IDataModelRecorderService.CopyFromMetadataPreset(ProcessMetadataPreset preset)
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// The return type is fully qualified because, inside this namespace, the simple name
    /// ProcessMetadata would resolve to the ClientBackend.ProcessMetadata namespace before the
    /// imported Tooling.DataModel type.
    /// </summary>
    Eldatix.Mitedor.BrameNia.Tooling.DataModel.ProcessMetadata IDataModelRecorderService.GetProcessMetadata()
    {
        throw new NotImplementedException();
    }

    Task<BrameNiaDataModel> IDataModelRecorderService.StopRecordingAsync(string s)
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// This overload is reachable only through the interface, and its bool parameters carry no
    /// defaults here.
    /// </summary>
    Task<BrameNiaDataModel> IDataModelRecorderService.StopRecordingAsync(Guid? guid, bool isInputRequired, bool requestConfirmation)
    {
        throw new NotImplementedException();
    }
}
