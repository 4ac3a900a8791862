// Stand-in for the tool (README, "Stand-ins"): what the firmware of the tool's peripheral sensor modules (Box1, Box2)
// answers besides the common commands: the tool's name and id (ToolIdentificationCommandHandler's layouts) and the
// number of sensor modules the tool should have (ExpectedDevicesCommandHandler's).
using System.Security.Cryptography;
using System.Text;
using Eldatix.Mitedor.BrameNia.Electronics;

namespace ToolStandIn;

public abstract class PeripheralFirmware : ModuleFirmware
{
    private const int ToolNameLength = 50;

    private string toolName;
    private string toolId;
    private byte expectedNumberOfConnectedDevices = 2;

    protected PeripheralFirmware(ushort address, uint deviceTypeId, uint cpuClockHz, string toolName)
        : base(address, deviceTypeId, cpuClockHz, toolName)
    {
        this.toolName = toolName;
        // A serial number of 20 digits, as the tool's maker writes it (the app shows the last nine).
        toolId = string.Concat(MD5.HashData(Encoding.UTF8.GetBytes(toolName)).Take(10).Select(b => (b % 100).ToString("D2")));
    }

    /// <summary>
    /// The tool's name as the host last wrote it.
    /// </summary>
    public string ToolName => toolName;

    protected sealed override byte[]? AnswerSpecific(byte command, byte[] arguments, double now)
    {
        switch (command)
        {
            case (byte)ToolIdentificationCommand.GetToolName:
            {
                var name = new byte[ToolNameLength];
                var bytes = Encoding.UTF8.GetBytes(toolName);
                Array.Copy(bytes, name, Math.Min(bytes.Length, ToolNameLength - 1));
                return name;
            }
            case (byte)ToolIdentificationCommand.SetToolName:
                toolName = ReadText(arguments);
                return Confirmation();
            case (byte)ToolIdentificationCommand.GetToolId:
                return Encoding.UTF8.GetBytes(toolId);
            case (byte)ToolIdentificationCommand.SetToolId:
                toolId = ReadText(arguments);
                return Confirmation();
            case (byte)ExpectedDevicesCommand.GetExpectedNumberOfConnectedDevices:
                return [expectedNumberOfConnectedDevices];
            case (byte)ExpectedDevicesCommand.SetExpectedNumberOfConnectedDevices when arguments.Length > 0:
                expectedNumberOfConnectedDevices = arguments[0];
                return Confirmation();
            default:
                return null;
        }
    }

    private static string ReadText(byte[] bytes)
    {
        var end = Array.IndexOf(bytes, (byte)0);
        return Encoding.UTF8.GetString(bytes, 0, end < 0 ? bytes.Length : end);
    }
}
