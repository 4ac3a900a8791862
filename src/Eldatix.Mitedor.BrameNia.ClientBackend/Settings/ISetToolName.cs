using System.Collections.Generic;
using System.Threading.Tasks;
using Eldatix.Mitedor.Common.Processing;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.Settings;

public interface ISetToolName
{
    string Name { get; }
    ISingleDataSource<string> PendingName { get; }
    string ToolNamePrefix { get; }
    List<string> DeviceNameFilters { get; }
    bool IsToolNameLengthValid(string toolName, out int maxLength);
    bool IsInvalidCharInToolName(string toolName, out string invalid);
    /// <returns>True if the name will be set on reset of the tool.</returns>
    Task<bool> TrySetToolNameAsync(string toolName);
    Task RebootAsync();
}
