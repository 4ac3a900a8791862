using Eldatix.Mitedor.BrameNia.ClientBackend.Localization;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.MachineIntegration;

/// <summary>
/// Represents configuration settings for a CPC1 (Mitedor Process Controller 1) machine.
/// </summary>
public class MachineManagerCpc1Settings
{
    /// <summary>
    /// Gets or sets the 0-based communication channel index designated for executing instructions via the <c>cp_ActionChannel</c>.
    /// <para>
    /// This channel is specifically reserved for instructions originating from either:
    /// <list type="bullet">
    /// <item><description>BrameNia UI (e.g., remote measurement buttons)</description></item>
    /// <item><description>The machine screen (e.g., manual measurement start button)</description></item>
    /// <item><description>The "Meas to Machine" feature</description></item>
    /// </list>
    /// </para>
    /// <para>
    /// <b>Note:</b> With CPC1 version 3.13+, the file-based execution mode has been eliminated.
    /// The <c>cp_ActionChannel</c> is now the only mechanism for executing remote measurements,
    /// regardless of whether the measurement was initiated from the machine itself or from BrameNia.
    /// </para>
    /// </summary>
    public int? ActionChannelIndex { get; set; }


    public string? HostName { get; set; }

    /// <summary>
    /// Gets the length unit used by the machine.
    /// </summary>
    public LengthUnit? LengthUnit { get; set; }

    /// <summary>
    /// Gets or sets the temperature unit used by the machine for all temperature measurements and calculations.
    /// </summary>
    public TemperatureUnit? TemperatureUnit { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the units configuration has been successfully read from the configuration file.
    /// </summary>
    public bool? IsUnitsReadFromConfigFile { get; set; }

    /// <summary>
    /// Gets or sets the file-system path to the XML configuration file that defines how tools are represented on the machine.
    /// <para><b>Windows format:</b> Use backslashes as path separators, e.g., <c>C:\\BrameNia\\Config\\tooling-config.xml</c></para>
    /// <para><b>Linux (macOS) format:</b> Use forward slashes as path separators, e.g., <c>/Users/username/BrameNia/Config/tooling-config.xml</c></para>
    /// </summary>
    /// <remarks>
    /// <para>
    /// The XML configuration file includes tool configuration settings that determine machine parameters,
    /// measurement options, and calibration settings. This file is essential for proper machine integration
    /// when setting tools for measurement, ensuring the software can correctly interpret raw tool positions
    /// and coordinate between different representations of the tool position (tip, holder tip, etc.).
    /// </para>
    /// <para>
    /// <b>YAML serialization tip:</b> When storing Windows paths in YAML files, use single quotes and double
    /// backslashes for proper escaping: <c>'C:\\BrameNia\\Config\\tooling-config.xml'</c>.
    /// </para>
    /// </remarks>
    public string? ConfigurationXmlFilePath { get; set; }
}
