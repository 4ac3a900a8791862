/*
 * Holds the English message templates of the byte-count string validation attribute as constant
 * strings.
 */
namespace Eldatix.Mitedor.BrameNia.Blazor.Components.Localization;

/// <summary>
/// Texts of the validation attributes of this library.
/// </summary>
public static class ValidationResource
{
    /// <summary>
    /// The placeholder order is field name, maximum, minimum: {1} is the maximum and {2} the
    /// minimum.
    /// </summary>
    public static string StringByteCountAttribute_ValidationError => "The field {0} must be a text of at least {2} and at most {1} bytes.";

    public static string StringByteCountAttribute_InvalidMaxLength => "The maximum byte count must be a nonnegative integer.";

    public static string StringByteCountAttribute_MinGreaterThanMax => "The maximum byte count '{0}' must be greater than or equal to the minimum byte count '{1}'.";
}
