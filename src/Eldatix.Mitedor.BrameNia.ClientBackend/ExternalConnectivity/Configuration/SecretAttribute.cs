namespace Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Configuration;

/// <summary>
///   Tags a secret settings property so that it is handled with care by the system.
///   This includes not storing the property in cleartext, not logging the property, etc.
/// </summary>
public class SecretAttribute : Attribute
{
};
