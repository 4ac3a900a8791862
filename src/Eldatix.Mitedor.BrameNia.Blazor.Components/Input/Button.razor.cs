using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Diagnostics.CodeAnalysis;
using System.ComponentModel.DataAnnotations;
using System.Collections.Generic;

namespace Eldatix.Mitedor.BrameNia.Blazor.Components.Input
{
    //Used to render html button element
    // CSS styles are using bootstrap implementation
    // To get more details about button styles look at https://blazorise.com/docs/components/buttons#button-colors
    public class Button : ComponentBase
    {
        #region Variables

        public bool _IsLeftMarginNeeded;

        private static string ClassString = " btn d-inline-flex justify-content-center align-items-center ";

        private const string ScopeAttribute = "b-5o0sqopwl1";

        private System.Collections.Generic.Dictionary<string, object> _AdditionalAttributes;

        #endregion

        #region Parameters


        [Parameter] 
        public RenderFragment ChildContent { get; set; }

        //The icon to use in render
        [Parameter]
        public string Icon { get; set; }

        //Flag is only icon should be rendered, no text contained into component
        [Parameter]
        public bool IsOnlyIconUsed { get; set; }

        //Flag wether component has to use outlined version of bootstrap implementation of color. 
        [Parameter]
        public bool IsOutlined { get; set; }

        //Basic type of html button
        [Parameter]
        public ButtonType Type { get; set; }

        //Flag to indicate if outlined version of material icon library should be used for icon
        [Parameter]
        public bool IsIconUsingOutlinedVerion { get; set; }
        /// <summary>
        /// Setting true pushes the button to create additional space to the left.
        /// </summary>

        [Parameter]
        public bool IsLeftMarginNeeded
        {
            get => _IsLeftMarginNeeded;
            set
            {
                _IsLeftMarginNeeded = value;
                Update_AdditionalAttributes();
            }
        }

        // color of the button
        [Parameter]
        public ButtonColor Color { get; set; } = ButtonColor.Primary;


        // Flag indicating if button is disabled
        [Parameter]
        public bool IsDisabled { get; set; }

        // Indicates if button should show that some processing is ongoing.
        [Parameter]
        public bool IsWorking { get; set; }

        /// <summary>
        /// This determines whether the button should be active or not while processing (isworking is true). 
        /// 
        /// If enabled, then the button should continue to be usable while processing.
        /// 
        /// This may be useful when it is desired to interrupt an ongoing activity.
        /// 
        /// If IsDisabled will still cause the button to be disabled.
        /// </summary>
        [Parameter]
        public bool IsEnabledOnIsWorking { get; set; }

        //If to rotate the icon
        [Parameter]
        public bool IsIconRotating { get; set; }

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
                _AdditionalAttributes = value.ToDictionary(dicKey => dicKey.Key, dicVal => dicVal.Value);
                Update_AdditionalAttributes();
            }
        }
        #endregion

        #region Properties
        public ElementReference? ButtonElementRef { get; private set; }
        #endregion

        #region Methods 

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "button");
            builder.AddAttribute(1, "type", Type.ToString());
            builder.AddAttribute(2, "disabled", IsDisabled || (IsWorking && !IsEnabledOnIsWorking));
            builder.AddAttribute(3, "class", (this.Color == default ? " " : " btn-" + (IsOutlined ? "outline-" : string.Empty) + this.Color.ToString().ToLowerInvariant())
                                             + ClassString + MarginLeftString + paddingClass);
            builder.AddMultipleAttributes(4, AdditionalAttributes);
            builder.AddEventStopPropagationAttribute(5, "onclick", StopPropagationOnClick);
            builder.AddAttribute(6, ScopeAttribute);
            builder.AddElementReferenceCapture(7, reference => ButtonElementRef = reference);

            if (!string.IsNullOrEmpty(Icon))
            {
                builder.OpenElement(8, "span");
                builder.AddAttribute(9, "class", (IsIconUsingOutlinedVerion ? "material-icons-outlined " : "material-icons ")
                                                 + " " + ((ChildContent != null && !IsOnlyIconUsed) || !string.IsNullOrEmpty(Value) ? "me-2" : string.Empty)
                                                 + "  " + (IsIconRotating ? " rotate " : string.Empty));
                builder.AddAttribute(10, ScopeAttribute);
                builder.AddContent(11, Icon);
                builder.CloseElement();
            }

            if (!string.IsNullOrEmpty(Value))
            {
                builder.AddContent(12, Value);
            }
            else
            {
                builder.AddContent(13, ChildContent);
            }

            if (IsWorking)
            {
                builder.OpenElement(14, "span");
                builder.AddAttribute(15, "class", "spinner-border spinner-border-sm align-self-center d-flex "
                                                  + (!string.IsNullOrEmpty(Icon) || ChildContent != null || !string.IsNullOrEmpty(Value) ? "ms-2" : string.Empty));
                builder.AddAttribute(16, "role", "status");
                builder.AddAttribute(17, "aria-hidden", "true");
                builder.AddAttribute(18, ScopeAttribute);
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        private void Update_AdditionalAttributes()
        {
            if (_AdditionalAttributes != null)
            {
                // if AdditionalAttributes contains class, then prepend the button classes to the class attribute 
                if (_AdditionalAttributes.ContainsKey("class"))
                {
                    _AdditionalAttributes["class"] = (this.Color == default ? "" : "btn-" + (IsOutlined ? "outline-" : string.Empty) + this.Color.ToString().ToLowerInvariant())
                                                    + ClassString + MarginLeftString + paddingClass + _AdditionalAttributes["class"]?.ToString();
                }

                // if AdditionalAttributes contains value, then move it to the Value property
                if (_AdditionalAttributes.ContainsKey("value"))
                {
                    this.Value = _AdditionalAttributes["value"].ToString();
                    _AdditionalAttributes.Remove("value");
                }
            }
        }
        #endregion

        private string MarginLeftString => IsLeftMarginNeeded ? " ms-2 " : "";

        private string paddingClass
        {
            get
            {
                // if icon and (text or custom content) are used. add padding to last button 
                if( !string.IsNullOrEmpty(Icon))
                {
                    if(!string.IsNullOrEmpty(Value) || ChildContent != null)
                    {
                        return " pe-3 ";
                    }
                }

                return "";
            }            
        }
    }
}
