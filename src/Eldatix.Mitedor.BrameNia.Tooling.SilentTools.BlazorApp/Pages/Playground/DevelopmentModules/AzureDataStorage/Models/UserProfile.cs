/*
 * Holds the signed-in user's Graph profile. It has no JSON name attributes, so any serialization
 * uses the property names as written.
 */
namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground.DevelopmentModules.AzureDataStorage.Models;

/// <summary>
/// Profile of the signed-in Azure user, read from Microsoft Graph.
/// </summary>
public class UserProfile
{
    public string DisplayName { get; set; } = string.Empty;

    public string UserPrincipalName { get; set; } = string.Empty;

    public string Email { get; set; } = string.Empty;

    public string Id { get; set; } = string.Empty;

    public string GivenName { get; set; } = string.Empty;

    public string Surname { get; set; } = string.Empty;

    public string JobTitle { get; set; } = string.Empty;

    public string Department { get; set; } = string.Empty;

    public string OfficeLocation { get; set; } = string.Empty;

    public string MobilePhone { get; set; } = string.Empty;

    /// <summary>
    /// Starts as an empty list, so callers can enumerate it without a null check.
    /// </summary>
    public List<string> BusinessPhones { get; set; } = new();

    public string PreferredLanguage { get; set; } = string.Empty;

    /// <summary>
    /// Nullable, unlike the other strings, which default to "".
    /// </summary>
    public string? PhotoBase64 { get; set; }

    public string? ManagerName { get; set; }
}
