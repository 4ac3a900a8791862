using System;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.Notifications.Inputs;

public interface IInputResponse
{
    /// <summary>
    /// Gets related input parameter.
    /// </summary>
    IInputParameter RelatedInputParameter { get; }

    /// <summary>
    /// Gets input value type.
    /// </summary>
    Type InputValueType { get; }
}
