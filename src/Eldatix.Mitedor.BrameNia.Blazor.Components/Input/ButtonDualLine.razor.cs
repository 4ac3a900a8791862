/*
 * Renders a link-styled bootstrap button with a material icon span followed by a text span,
 * coloured through a `text-` class taken from `Color`. Unmatched attributes are copied into a
 * private dictionary. A `class` entry there gets the computed button classes prepended, and a
 * `value` entry is moved into `Value` instead of being rendered. The builder renders those
 * captured attributes after the component's own `class`, so a caller-supplied class replaces the
 * plain one.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.ComponentModel.DataAnnotations;
using System.Runtime.CompilerServices;

namespace Eldatix.Mitedor.BrameNia.Blazor.Components.Input
{
    public class ButtonDualLine : ComponentBase
    {
        #region Variables
        private const string ScopeAttribute = "b-zze6457mqn";

        /// <summary>
        /// Mutable copy of the unmatched attributes, so `class` can be rewritten and `value`
        /// removed without touching the dictionary the caller passed in.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, object> _AdditionalAttributes;
        #endregion
      

        #region Parameters
        [Parameter] public RenderFragment ChildContent { get; set; }

        //The icon to use in render
        [Parameter]
        public string Icon { get; set; }

        [Parameter]
        public ButtonColor Color { get; set; } = ButtonColor.Secondary;

        //Basic type of html button
        [Parameter]
        public ButtonType Type { get; set; }

        //Flag to indicate if outlined version of material icon library should be used for icon
        [Parameter]
        public bool IsIconUsingOutlinedVerion { get; set; }

        //Flag indicating if button is disabled
        [Parameter]
        public bool IsDisabled { get; set; }

        //Value which is rendered on page
        [Parameter]
        public string Value { get; set; }

        //Stop event proagation flag
        [Parameter]
        public bool StopPropagationOnClick { get; set; } = true;

        // additional html attributes provided by user
        [Parameter(CaptureUnmatchedValues = true)]
        public IReadOnlyDictionary<string, object> AdditionalAttributes
        {
            get => _AdditionalAttributes;
            set
            {
                // Rebuilding the dictionary on every set means the prepend in
                // `Update_AdditionalAttributes` is applied to the caller's fresh value, not
                // stacked onto an earlier result.
                _AdditionalAttributes = value.ToDictionary(dicKey => dicKey.Key, dicVal => dicVal.Value);
                Update_AdditionalAttributes();
            }
        }
        #endregion

        #region Properties
        public ElementReference? ButtonElementRef { get; private set; }

        private string ClassString
        {
            get 
            {
                // For Secondary and not disabled this yields " btn btn-link text-secondary  ".
                // With `IsDisabled` it yields " btn btn-link text-secondary disabled ". An
                // undefined enum value makes `GetName` return null, leaving a bare "text-".
                return " btn btn-link text-" + Enum.GetName(this.Color)?.ToLowerInvariant() + " " + (IsDisabled? "disabled " : " ");
            }
        }
        #endregion

        #region Methods
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "button");
            // This plain class stays only when no `class` came in `AdditionalAttributes`.
            // Otherwise the combined value added on the next line wins.
            builder.AddAttribute(1, "class", ClassString);
            builder.AddAttribute(2, "type", Type.ToString());
            builder.AddMultipleAttributes(3, AdditionalAttributes);
            builder.AddEventStopPropagationAttribute(4, "onclick", StopPropagationOnClick);
            builder.AddAttribute(5, ScopeAttribute);

            builder.OpenElement(6, "span");
            builder.AddAttribute(7, "class", "material-icons md-20");
            builder.AddAttribute(8, ScopeAttribute);
            builder.AddContent(9, Icon);
            builder.CloseElement();

            // Keeps a whitespace gap between the icon span and the text span in the rendered
            // markup.
            builder.AddMarkupContent(10, "\r\n    ");

            builder.OpenElement(11, "span");
            builder.AddAttribute(12, "class", "textContainer");
            builder.AddAttribute(13, ScopeAttribute);
            // Custom content takes precedence: `Value` is shown only when `ChildContent` is null.
            if (ChildContent != null)
                builder.AddContent(14, ChildContent);
            else
                builder.AddContent(15, Value);
            builder.CloseElement();

            builder.CloseElement();
        }

        private void Update_AdditionalAttributes()
        {
            if (_AdditionalAttributes != null)
            {
                // if AdditionalAttributes contains class, then prepend the button classes to the class attribute 
                if (_AdditionalAttributes.ContainsKey("class"))
                {
                    // Uses `Color` and `IsDisabled` as they are when the attribute setter runs, so
                    // the stored class reflects those values at that moment.
                    _AdditionalAttributes["class"] = ClassString + _AdditionalAttributes["class"]?.ToString();
                }

                // if AdditionalAttributes contains value, then move it to the Value property
                if (_AdditionalAttributes.ContainsKey("value"))
                {
                    // Removing the key keeps `value` from also being emitted as an html attribute
                    // on the button.
                    this.Value = _AdditionalAttributes["value"].ToString();
                    _AdditionalAttributes.Remove("value");
                }
            }
        }
        #endregion
    }
}
