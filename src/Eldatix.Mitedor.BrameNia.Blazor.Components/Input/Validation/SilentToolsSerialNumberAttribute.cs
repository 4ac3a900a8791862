/*
 * Validates a string property as a serial number in a fixed 28-character form: a (01) prefix, a
 * 14-digit GTIN, a (21) marker and a 6-character code. IsValid first rejects null, empty and
 * non-string values, then runs ValidateSerialNumber. Only when that check fails and
 * IsOldSerialNumberFormatAllowed is set does it also try the 20-digit ValidateOldSerialNumber. If
 * the legacy check fails too, the error from the 28-character check is the one reported.
 */
using System.ComponentModel.DataAnnotations;

namespace Eldatix.Mitedor.BrameNia.Blazor.Components.Input.Validation;
public class SilentToolsSerialNumberAttribute : ValidationAttribute
{
	public bool IsOldSerialNumberFormatAllowed { get; set; }
	protected override ValidationResult? IsValid(object? value, ValidationContext validationContext)
	{
		var memberNames = new[] { validationContext.MemberName ?? string.Empty };
		if (value == null)
		{
			return new ValidationResult($"{{0}} cannot be null or empty.", memberNames);
		}

		if (value is string stringValue)
		{
			if (string.IsNullOrEmpty(stringValue))
			{
				return new ValidationResult($"{validationContext.DisplayName} cannot be null or empty.", memberNames);
			}

			// Check if the string conforms to the serial number format
			ValidationResult? serialNumberValidationResult = ValidateSerialNumber(stringValue, validationContext);
			// ValidationResult.Success is null, so these comparisons are null checks.
			if (serialNumberValidationResult != ValidationResult.Success && IsOldSerialNumberFormatAllowed)
			{
				ValidationResult? oldSerialNumberValidationResult = ValidateOldSerialNumber(stringValue, validationContext);
				if (oldSerialNumberValidationResult == ValidationResult.Success)
				{
					return oldSerialNumberValidationResult;
				}
			}
			// When both checks fail, the current-format error is returned; for example, a 20-digit
			// value with the legacy format disallowed reports the 28-character length error.
			return serialNumberValidationResult;
		}

		return new ValidationResult($"{validationContext.DisplayName} must contain a string.", memberNames);
	}

	private static ValidationResult? ValidateSerialNumber(string serialNumber, ValidationContext validationContext)
	{
		var memberNames = new[] { validationContext.MemberName ?? string.Empty };
		// Check the total length and required segments
		if (serialNumber.Length != 28)
		{
			return new ValidationResult($"{validationContext.DisplayName} must contain exactly 28 characters.", memberNames);
		}

		if (!serialNumber.StartsWith("(01)"))
		{
			return new ValidationResult($"{validationContext.DisplayName} must start with (01).", memberNames);
		}

		// Verify GTIN
		if (serialNumber.Substring(4, 14).Count(char.IsAsciiDigit) != 14)
		{
			return new ValidationResult("GTIN must be 14 digits.", memberNames);
		}

		if (!serialNumber[18..].StartsWith("(21)"))
		{
			return new ValidationResult($"{validationContext.DisplayName} must contain (21) after GTIN.", memberNames);
		}

		if (serialNumber[22..].Count(char.IsAsciiLetterOrDigit) != 6)
		{
			return new ValidationResult("Serial number must be exactly 6 digits or letters.", memberNames);
		}

		return ValidationResult.Success;
	}

	private static ValidationResult? ValidateOldSerialNumber(string serialNumber, ValidationContext validationContext)
	{
		var memberNames = new[] { validationContext.MemberName ?? string.Empty };

		if (serialNumber.Length != 20 || serialNumber.Count(char.IsAsciiDigit) != 20)
		{
			return new ValidationResult($"{validationContext.DisplayName} must contain exactly 20 digits.", memberNames);
		}

		return ValidationResult.Success;
	}
}
