/*
 * Edits a bound numeric value through an html number input, converting between text and `TValue`
 * with the invariant culture. The static step value doubles as a type check: any `TValue` other
 * than the listed numeric types, or their nullable forms, throws when the closed type is first
 * initialised. `InputBase` routes the input's change event into `TryParseValueFromString`, which
 * either stores the parsed value or returns a message built from `ParsingErrorMessage`.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace Eldatix.Mitedor.BrameNia.Blazor.Components.Input
{
    /// <summary>
    /// An input component for editing numbers of any precision.
    /// </summary>
    /// <typeparam name="TValue">The value type of the input.</typeparam>

    public class InputAnyNumber<[DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.All)] TValue> : InputBase<TValue>
    {
        /// <summary>
        /// Evaluated once per closed generic type. An unsupported `TValue` surfaces as a
        /// `TypeInitializationException` wrapping the `InvalidOperationException`.
        /// </summary>
        private static readonly string _stepAttributeValue = GetStepAttributeValue();

        private static string GetStepAttributeValue()
        {
            // Unwraps nullable types, so `int?` is checked as `int`.
            var type = Nullable.GetUnderlyingType(typeof(TValue)) ?? typeof(TValue);

            return type == typeof(int) ||
                   type == typeof(uint) ||
                   type == typeof(long) ||
                   type == typeof(short) ||
                   type == typeof(ushort) ||
                   type == typeof(float) ||
                   type == typeof(double) ||
                   type == typeof(decimal)
                ? "any"
                : throw new InvalidOperationException($"The type '{type}' is not a supported numeric type.");
        }

        /// <summary>
        /// Gets or sets a format string of error message displayed when parsing the input value fails.
        /// </summary>
        [Parameter]
        public string ParsingErrorMessage { get; set; } = "The {0} field must be a number.";

        /// <summary>
        /// Gets a reference to the underlying input element.
        /// </summary>
        public ElementReference? Element { get; [param: DisallowNull] protected set; }

        /// <summary>
        /// Constructs an instance of <see cref="InputAnyNumber{TValue}"/>.
        /// </summary>
        public InputAnyNumber()
        {
        }

        /// <inheritdoc />
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "input");

            // "any" is used for integer types too, so the browser does not flag a fractional step
            // as invalid.
            builder.AddAttribute(1, "step", _stepAttributeValue);

            builder.AddAttribute(2, "type", "number");

            // Caller attributes go first, so the `name`, `class` and `value` added after them take
            // precedence over the same keys.
            builder.AddMultipleAttributes(3, AdditionalAttributes!);

            builder.AddAttributeIfNotNullOrEmpty(4, "name", NameAttributeValue);

            builder.AddAttributeIfNotNullOrEmpty(5, "class", CssClass);

            builder.AddAttribute(6, "value", CurrentValueAsString);

            // Writing `CurrentValueAsString` makes `InputBase` call `TryParseValueFromString` and
            // update the bound value or the validation messages.
            builder.AddAttribute(
                7,
                "onchange",
                EventCallback.Factory
                    .CreateBinder<string?>(this, __value => CurrentValueAsString = __value, CurrentValueAsString));

            // Tells the renderer that this handler updates `value`, keeping the browser's field
            // and the rendered value in step.
            builder.SetUpdatesAttributeName("value");

            builder.AddElementReferenceCapture(
                8,
                __inputReference => Element = __inputReference);

            builder.CloseElement();
        }

        /// <inheritdoc />
        protected override string? FormatValueAsString(TValue? value)
            => BindConverter.FormatValue(value, CultureInfo.InvariantCulture)?.ToString();

        /// <inheritdoc />
        protected override bool TryParseValueFromString(
            string? value,
            [MaybeNullWhen(false)] out TValue result,
            [NotNullWhen(false)] out string? validationErrorMessage)
        {
            try
            {
                // With the invariant culture, "1.5" parses as one and a half whatever the current
                // culture is.
                if (BindConverter.TryConvertTo<TValue>(value, CultureInfo.InvariantCulture, out result))
                {
                    validationErrorMessage = null;
                    return true;
                }
                else
                {
                    // With the default format, no `DisplayName` and field "Amount", this gives
                    // "The Amount field must be a number."
                    validationErrorMessage = string.Format(CultureInfo.InvariantCulture, ParsingErrorMessage, DisplayName ?? FieldIdentifier.FieldName);
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Conversion exceptions become a validation message and a default result instead
                // of propagating out of the change event.
                validationErrorMessage = $"Unable to parse input: {ex.Message}";
                result = default;
                return false;
            }
        }
    }
}
