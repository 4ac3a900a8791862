/*
 * Renders one radio button for every value of the enum TEnum inside an EditForm, with the render
 * tree built by hand. The localized Title comes first. Each option then gets a form-check div
 * holding an InputRadio and a label whose text is the option's description, translated through R.
 * The component keeps no selection of its own: boundSelection reads the Selection parameter and
 * its setter raises SelectionChanged, so the parent must update Selection for a pick to show.
 */
using System;
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Eldatix.Mitedor.Common;
using Eldatix.Mitedor.Common.Extensions;
using Eldatix.Mitedor.Common.Localization;

namespace Eldatix.Mitedor.BrameNia.Blazor.Components;

public class FormRadioEnum<TEnum> : ComponentBase where TEnum : struct, Enum
{

    /// <summary>
    /// The setter discards the Task returned by InvokeAsync, so the callback is not awaited here.
    /// </summary>
    TEnum boundSelection { get => Selection; set => SelectionChanged.InvokeAsync(value); }
    [Parameter] public TEnum Selection { get; set; }
    [Parameter] public EventCallback<TEnum> SelectionChanged { get; set; }
    [Parameter] public string Name { get; set; }

    [Parameter] public string Title { get; set; }
    [Inject] public required ILocalizer R { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<EditForm>(0);
        builder.AddComponentParameter(1, "style", "display:contents;");
        // EditForm requires a Model or an EditContext. The boxed current value serves here only so
        // the form can supply the EditContext the radio group needs.
        builder.AddComponentParameter(2, "Model", boundSelection);
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment<EditContext>)(context => groupBuilder =>
        {
            groupBuilder.OpenComponent<InputRadioGroup<TEnum>>(4);
            groupBuilder.AddComponentParameter(5, "Name", Name);
            groupBuilder.AddComponentParameter(6, "Value", boundSelection);
            // ValueChanged routes a pick through the boundSelection setter to SelectionChanged.
            // ValueExpression points the group at boundSelection as the field it edits.
            groupBuilder.AddComponentParameter(7, "ValueChanged", EventCallback.Factory.Create<TEnum>(this, value => { boundSelection = value; }));
            groupBuilder.AddComponentParameter(8, "ValueExpression", (Expression<Func<TEnum>>)(() => boundSelection));
            groupBuilder.AddComponentParameter(9, "ChildContent", (RenderFragment)(optionsBuilder =>
            {
                optionsBuilder.AddContent(10, (string)R[Title]);
                optionsBuilder.AddMarkupContent(11, ":\r\n\r\n");
                // Sequence numbers stay fixed inside the loop because each iteration emits the
                // same structure. The option is used both as the radio's id and as the label's
                // for, which links them so clicking the label selects the radio.
                foreach (TEnum option in Enum.GetValues<TEnum>())
                {
                    optionsBuilder.OpenElement(12, "div");
                    optionsBuilder.AddAttribute(13, "class", "form-check");
                    optionsBuilder.OpenComponent<InputRadio<TEnum>>(14);
                    optionsBuilder.AddComponentParameter(15, "class", "form-check-input");
                    optionsBuilder.AddComponentParameter(16, "id", option);
                    optionsBuilder.AddComponentParameter(17, "Name", Name);
                    optionsBuilder.AddComponentParameter(18, "Value", option);
                    optionsBuilder.CloseComponent();
                    optionsBuilder.AddMarkupContent(19, "\r\n\t\t\t\t");
                    optionsBuilder.OpenElement(20, "label");
                    optionsBuilder.AddAttribute(21, "for", option);
                    optionsBuilder.AddAttribute(22, "class", "form-check-label");
                    optionsBuilder.AddContent(23, (string)R[EnumExtensions.GetDescription(option)]);
                    optionsBuilder.CloseElement();
                    optionsBuilder.CloseElement();
                }
            }));
            groupBuilder.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
