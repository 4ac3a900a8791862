/*
 * Defines the outcomes of restoring a snapshot. Ok is 0, so a default or uninitialised
 * SnapshotRestoreResult reads as Ok; RequiresRebootAndReconnect and NoSnapshotSelected are the
 * other outcomes that are not errors.
 */
namespace Eldatix.Mitedor.BrameNia.Electronics.Snapshot
{
    public enum SnapshotRestoreResult
    {
        Ok = 0,
        IncompatibleDeviceType = 1,
        ErrorSetToolName = 2,
        ErrorSetToolId = 3,
        ErrorSetExpectedNumberOfConnectedDevices = 4,
        ErrorWriteBlob = 5,
        ErrorFirmwareNotFound = 6,
        ErrorWrongFirmwareFormat = 7,
        ErrorUpdateFirmwareIap = 8,
        ErrorUpdateFirmwareIsp = 9,
        ErrorNoCompatibleSensorModuleFound = 10,
        RequiresRebootAndReconnect = 11,
        NoSnapshotSelected = 12,
        ErrorReadingBlobInformation = 13
    }
}
