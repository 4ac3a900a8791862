/*
 * Describes one input field, used in the collection passed to NotifyRequestAsync, and creates its
 * matching IInputResponse.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.Notifications.Inputs;

public interface IInputParameter
{
    string Id { get; }

    string Label { get; }

    InputType DataType { get; }

    bool IsRequired { get; }

    Type InputValueType { get; }

    IInputResponse CreateResponse();
}
