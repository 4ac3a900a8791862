using System;

namespace Eldatix.Mitedor.Common;

/// <summary>
/// Receives the exceptions that a component catches and cannot handle itself.
/// </summary>
public interface IErrorHandler
{
    void HandleError(Exception exception);
}
