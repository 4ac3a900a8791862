/*
 * Renders one radio button for every value of the enum TEnum, in the same layout as FormRadioEnum.
 * Unlike FormRadioEnum, it opens no EditForm, so InputRadioGroup must get an EditContext from an
 * enclosing form. Selection is not stored here: BoundSelection reads the Selection parameter, and
 * its setter raises SelectionChanged without awaiting it. Disabled can switch off every option at
 * once.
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

public class RadioEnum<TEnum> : ComponentBase where TEnum : struct, Enum
{

    TEnum BoundSelection { get => Selection; set => SelectionChanged.InvokeAsync(value); }
    [Parameter] public string Name { get; set; }
    [Parameter] public string Title { get; set; }
    [Parameter] public bool? Disabled { get; set; }
    [Parameter] public TEnum Selection { get; set; }
    [Parameter] public EventCallback<TEnum> SelectionChanged { get; set; }
    [Inject] public required ILocalizer R { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<InputRadioGroup<TEnum>>(0);
        builder.AddComponentParameter(1, "Name", Name);
        builder.AddComponentParameter(2, "Value", BoundSelection);
        // A pick flows from InputRadioGroup through the BoundSelection setter to the parent. The
        // group only shows it once the parent passes the new Selection back.
        builder.AddComponentParameter(3, "ValueChanged", EventCallback.Factory.Create<TEnum>(this, value => { BoundSelection = value; }));
        builder.AddComponentParameter(4, "ValueExpression", (Expression<Func<TEnum>>)(() => BoundSelection));
        builder.AddComponentParameter(5, "ChildContent", (RenderFragment)(optionsBuilder =>
        {
            optionsBuilder.AddContent(6, (string)R[Title]);
            optionsBuilder.AddMarkupContent(7, ":\r\n\r\n");
            foreach (TEnum option in Enum.GetValues<TEnum>())
            {
                optionsBuilder.OpenElement(8, "div");
                optionsBuilder.AddAttribute(9, "class", "form-check");
                optionsBuilder.OpenComponent<InputRadio<TEnum>>(10);
                optionsBuilder.AddComponentParameter(11, "class", "form-check-input");
                optionsBuilder.AddComponentParameter(12, "id", option);
                optionsBuilder.AddComponentParameter(13, "Name", Name);
                optionsBuilder.AddComponentParameter(14, "Value", option);
                // A null Disabled becomes false, so the radios are enabled unless Disabled is
                // true. The flag goes to each InputRadio, not to the group.
                optionsBuilder.AddComponentParameter(15, "disabled", Disabled.GetValueOrDefault());
                optionsBuilder.CloseComponent();
                optionsBuilder.AddMarkupContent(16, "\r\n            ");
                optionsBuilder.OpenElement(17, "label");
                // Matching the label's for to the radio's id lets a click on the label select that
                // option.
                optionsBuilder.AddAttribute(18, "for", option);
                optionsBuilder.AddAttribute(19, "class", "form-check-label");
                optionsBuilder.AddContent(20, (string)R[EnumExtensions.GetDescription(option)]);
                optionsBuilder.CloseElement();
                optionsBuilder.CloseElement();
            }
        }));
        builder.CloseComponent();
    }
}
