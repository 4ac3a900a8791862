/*
 * Validates a string by its UTF-8 byte length instead of its character count, within an inclusive
 * minimum and maximum. Null counts as valid, and the bounds are checked each time the attribute is
 * used.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using Eldatix.Mitedor.BrameNia.ClientBackend.Localization;
using System.Text;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared.Input.Validation
{
    public class StringByteCountAttribute : ValidationAttribute
    {
        /// <summary>
        /// The error text comes from ValidationResources and is read when the message is needed.
        /// </summary>
        public StringByteCountAttribute(int maximumByteCount) : base(() => ValidationResources.StringByteCountAttribute_ValidationError)
        {
            MaximumByteCount = maximumByteCount;
        }

        public int MaximumByteCount { get; }

        /// <summary>
        /// Defaults to 0, so without it only the maximum applies.
        /// </summary>
        public int MinimumByteCount { get; set; }

        public override bool IsValid(object? value)
        {
            EnsureLegalByteCounts();
            // Counts UTF-8 bytes, so "é" is 2 and "€" is 3; with a maximum of 4, "aé" (3 bytes)
            // passes and "€€" (6 bytes) fails. A non-string value fails the cast with an
            // exception.
            int num = (value == null) ? 0 : Encoding.UTF8.GetByteCount(((string)value));
            return value == null || (MinimumByteCount <= num && num <= MaximumByteCount);
        }
        public override string FormatErrorMessage(string name)
        {
            EnsureLegalByteCounts();
            // The message gets the field name as {0}, the maximum as {1} and the minimum as {2}.
            return string.Format(CultureInfo.CurrentCulture, ErrorMessageString, name, MaximumByteCount, MinimumByteCount);
        }
        /// <summary>
        /// Checked at use rather than in the constructor, because MinimumByteCount is assigned as a
        /// named property after construction; a negative maximum or a minimum above the maximum
        /// throws InvalidOperationException.
        /// </summary>
        private void EnsureLegalByteCounts()
        {
            if (MaximumByteCount < 0)
            {
                throw new InvalidOperationException(ValidationResources.StringByteCountAttribute_InvalidMaxLength);
            }
            if (MaximumByteCount < MinimumByteCount)
            {
                throw new InvalidOperationException(string.Format(CultureInfo.CurrentCulture, ValidationResources.StringByteCountAttribute_MinGreaterThanMax, MaximumByteCount, MinimumByteCount));
            }
        }
    }
}
