/*
 * Exposes process metadata as a read-only map from string keys to string values, on top of
 * ICanSetServiceEnabled.
 */
using System.Collections.Generic;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Abstractions;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Abstractions;

public interface IReceiveProcessMetadata : ICanSetServiceEnabled
{
    IReadOnlyDictionary<string, string> Metadata { get; }
}
