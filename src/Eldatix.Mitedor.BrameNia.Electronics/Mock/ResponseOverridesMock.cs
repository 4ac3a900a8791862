/*
 * Plain data holder with no logic; unset arrays and strings stay null, the device count zero.
 */
namespace Eldatix.Mitedor.BrameNia.Electronics.Mock
{
    public class ResponseOverridesMock
    {
        public byte[] BlobBytes { get; set; }
        public string ToolId { get; set; }
        public string ToolName { get; set; }
        public byte ExpectedNumberOfConnectedDevices { get; set; }
    }
}
