using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Text;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Localization;

namespace Eldatix.Mitedor.BrameNia.Blazor.Components.Input.Validation;

/// <summary>
/// Validates whether a string is longer than the <see cref="MaximumByteCount"/>.
/// The validation succeeds for <see langword="null"/> strings as well as strings with length between
/// <see cref="MinimumByteCount"/> and <see cref="MaximumByteCount"/>, both inclusive.
/// </summary>
/// <remarks>Note that this class overrides the default <see cref="ValidationAttribute.FormatErrorMessage(string)"/>
/// method to generate an error message that includes all the information about the minimum and maximum
/// lengths. To use your own format string, set its <see cref="ValidationAttribute.ErrorMessage"/> or assign
/// one of its corresponding public properties.</remarks>
public class StringByteCountAttribute : ValidationAttribute
{
	/// <summary>
	/// Initializes a new instance of the <see cref="StringByteCountAttribute"/> class.
	/// </summary>
	/// <param name="maximumByteCount">The maximum allowable length of the string being validated.</param>
	public StringByteCountAttribute(int maximumByteCount)
		: base(() => ValidationResource.StringByteCountAttribute_ValidationError)
	{
		MaximumByteCount = maximumByteCount;
	}

	/// <summary>
	/// Gets the maximum amount of bytes allowed by this instance.
	/// </summary>
	public int MaximumByteCount { get; }

	/// <summary>
	/// Gets or sets the minimum amount of bytes required by this instance.
	/// The default is 0.
	/// </summary>
	public int MinimumByteCount { get; set; }

	/// <summary>
	/// Validates that the value does not exceed the maximum byte count.
	/// </summary>
	/// <remarks>The default <see cref="ValidationAttribute.ErrorMessageString"/> supports 3 parameters:
	/// name, maximum length, and minimum length, in that order.</remarks>
	/// <param name="value">The object to validate.</param>
	/// <returns><see langword="true"/> if <paramref name="value"/> is <see langword="null"/>
	/// or its size in bytes is less than or equal to <see cref="MaximumByteCount"/>.
	/// Otherwise, it returns <see langword="false" />.</returns>
	public override bool IsValid(object? value)
	{
		EnsureLegalByteCounts();

		var length = value == null ? 0 : Encoding.UTF8.GetByteCount((string)value);

		// The default for a nullable value is to allow it.
		return value == null || (length >= MinimumByteCount && length <= MaximumByteCount);
	}

	/// <summary>
	/// Applies formatting to a specified error message.
	/// </summary>
	/// <param name="name">The name to include in the formatted string.</param>
	/// <returns>A formatted string that contains <see cref="MaximumByteCount" />, <see cref="MinimumByteCount" />, and <paramref name="name"/>.</returns>
	public override string FormatErrorMessage(string name)
	{
		EnsureLegalByteCounts();

		return string.Format(
			CultureInfo.CurrentCulture,
			ErrorMessageString,
			name,
			MaximumByteCount,
			MinimumByteCount);
	}

	private void EnsureLegalByteCounts()
	{
		if (MaximumByteCount < 0)
		{
			throw new InvalidOperationException(ValidationResource.StringByteCountAttribute_InvalidMaxLength);
		}

		if (MaximumByteCount < MinimumByteCount)
		{
			throw new InvalidOperationException(
				string.Format(CultureInfo.CurrentCulture, ValidationResource.StringByteCountAttribute_MinGreaterThanMax,
					MaximumByteCount, MinimumByteCount));
		}
	}
}
