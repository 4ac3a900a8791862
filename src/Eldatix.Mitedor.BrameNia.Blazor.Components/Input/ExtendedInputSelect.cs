/*
 * Makes a select bound to int or int? parse the chosen option text with int.TryParse and report a
 * validation message on failure, while every other type uses the base InputSelect parsing.
 */
using Microsoft.AspNetCore.Components.Forms;
using System.Diagnostics.CodeAnalysis;

namespace Eldatix.Mitedor.BrameNia.Blazor.Components.Input
{
    public class ExtendedInputSelect<TValue> : InputSelect<TValue>
    {
        protected override bool TryParseValueFromString(string value, [MaybeNullWhen(false)] out TValue result, [NotNullWhen(false)] out string validationErrorMessage)
        {
            if (typeof(TValue) == typeof(int) || typeof(TValue) == typeof(int?))
            {
                // An empty option value fails here even for int?, so it gives the error message
                // rather than null.
                if (int.TryParse(value, out var parsedValue))
                {
                    // Boxing before the cast lets an int unbox into int or int?, so "42" becomes
                    // 42.
                    result = (TValue)(object)parsedValue;
                    validationErrorMessage = null;
                    return true;
                }
                else
                {
                    result = default;
                    validationErrorMessage = $"The selected value {value} is not a valid number.";
                    return false;
                }
            }
            else
            {
                return base.TryParseValueFromString(value, out result, out validationErrorMessage);
            }
        }
    }
}
