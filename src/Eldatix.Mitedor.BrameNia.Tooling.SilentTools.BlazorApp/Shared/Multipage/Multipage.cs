/*
 * A Blazor component that shows one page at a time from a supplied list of page descriptors,
 * rendering the active entry through DynamicComponent and cascading itself into that page. The
 * footer holds a restart button behind a verification popover and a next button. A page that
 * receives the cascaded instance can call its public methods to hide, show, enable or disable
 * those controls; each method flips one flag and requests a re-render. Navigation state is a
 * single index that GoToNext advances up to the last entry and Reset returns to zero. While
 * external handling is enabled, the next button raises OnNextButtonEvent instead of advancing, so
 * the page decides when to call GoToNext.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Input;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared.Multipage;

public class Multipage : SubscribingComponent
{
    [Parameter]
    public List<MultipageComponent>? ComponentList { get; set; }

    [Parameter]
    public bool IsRestartButtonHiddenOnFirstPage { get; set; } = true;

    [Parameter]
    public string RestartButtonText { get; set; } = string.Empty;
    /// <summary>
    /// The restart text the render actually uses, set in OnParametersSet from RestartButtonText or,
    /// when that is null or empty, from the Common_Restart entry of R.
    /// </summary>
    public string _restartButtonText { get; set; } = string.Empty;

    [Parameter]
    public string RestartButtonIcon { get; set; } = string.Empty;
    public string _restartButtonIcon { get; set; } = string.Empty;

    [Parameter]
    public EventCallback OnReset { get; set; }

    /// <summary>
    /// Raised by HandleGoNextClick only while IsExternalNextButtonHandlingEnabled is true;
    /// subscribers then own the decision to advance.
    /// </summary>
    public EventHandler OnNextButtonEvent;

    public bool IsFooterHidden { get; private set; }
    public bool IsNextButtonHidden { get; private set; }
    public bool IsNextButtonDisabled { get; private set; }
    public bool IsCloseVerificationDisabled { get; private set; }
    public bool IsExternalNextButtonHandlingEnabled { get; private set; }

    /// <summary>
    /// Zero-based position in ComponentList; starts at 0, only GoToNext increases it and never past
    /// Count - 1, and Reset sets it back to 0.
    /// </summary>
    int ActiveComponentIndex { set; get; }

    /// <summary>
    /// Runs on every parameter update, so setting RestartButtonText or RestartButtonIcon back to
    /// empty restores the fallback values.
    /// </summary>
    protected override void OnParametersSet()
    {
        base.OnParametersSet();
        if (string.IsNullOrEmpty(RestartButtonText))
        {
            _restartButtonText = R["Common_Restart"];
        }
        else
        {
            _restartButtonText = RestartButtonText;
        }
        if (string.IsNullOrEmpty(RestartButtonIcon))
        {
            _restartButtonIcon = "navigate_before";
        }
        else
        {
            _restartButtonIcon = RestartButtonIcon;
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "multipageContainer h-100 w-100 d-grid");
        __builder.AddAttribute(2, "b-5pl7rzribr");
        __builder.OpenElement(3, "div");
        __builder.AddAttribute(4, "class", "contentContainer h-100 scrollable");
        __builder.AddAttribute(5, "b-5pl7rzribr");
        if (ComponentList != null)
        {
            // Cascading this instance is what lets the active page reach the footer control
            // methods below.
            __builder.OpenComponent<CascadingValue<Multipage>>(6);
            __builder.AddComponentParameter(7, "Value", this);
            __builder.AddComponentParameter(8, "ChildContent", (RenderFragment)((RenderTreeBuilder __builder2) =>
            {
                __builder2.OpenComponent<DynamicComponent>(9);
                __builder2.AddComponentParameter(10, "Type", ComponentList[ActiveComponentIndex]?.Type);
                __builder2.AddComponentParameter(11, "Parameters", ComponentList[ActiveComponentIndex]?.Parameters);
                __builder2.CloseComponent();
            }
            ));
            __builder.CloseComponent();
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(12, "\n    ");
        __builder.OpenElement(13, "div");
        __builder.AddAttribute(14, "class", "text-end");
        __builder.AddAttribute(15, "b-5pl7rzribr");
        if (!IsFooterHidden)
        {
            __builder.OpenElement(16, "div");
            __builder.AddAttribute(17, "class", "mt-3");
            __builder.AddAttribute(18, "b-5pl7rzribr");
            // The restart button shows on any page after the first, and on the first page only
            // when IsRestartButtonHiddenOnFirstPage is false.
            if (ActiveComponentIndex > 0 || !IsRestartButtonHiddenOnFirstPage)
            {
                __builder.OpenComponent<Button_Verify>(19);
                __builder.AddComponentParameter(20, "Position", Button_Verify.PopoverPosition.topCenter);
                __builder.AddComponentParameter(21, "OnVerify", EventCallback.Factory.Create(this, new Action(() =>
                {
                    Reset();
                }
                )));
                __builder.AddComponentParameter(22, "Color", ButtonColor.Danger);
                __builder.AddComponentParameter(23, "ButtonTextCancel", (string)R["Button_Stay"]);
                __builder.AddComponentParameter(24, "ButtonTextContinue", _restartButtonText);
                __builder.AddComponentParameter(25, "Text", (string)R["Common_PleaseVerifyRestart"]);
                __builder.AddComponentParameter(26, "Icon", _restartButtonIcon);
                __builder.AddComponentParameter(27, "IconCancel", "navigate_before");
                __builder.AddComponentParameter(28, "IconContinue", _restartButtonIcon);
                // Given the guard above, this is true only on the first page when it is shown
                // there. For example, at index 0 with the flag false the button is visible but
                // disabled, and at index 2 it is enabled.
                __builder.AddComponentParameter(29, "IsDisabled", ActiveComponentIndex <= 0 && !IsRestartButtonHiddenOnFirstPage);
                // Receives the inverse of IsCloseVerificationDisabled, so VerifyCloseDisable turns
                // this off.
                __builder.AddComponentParameter(30, "IsActive", !IsCloseVerificationDisabled);
                __builder.AddComponentParameter(31, "IsLeftMarginNeeded", true);
                __builder.AddAttribute(32, "ChildContent", (RenderFragment)((RenderTreeBuilder __builder2) =>
                {
                    __builder2.AddContent(33, _restartButtonText);
                }
                ));
                __builder.CloseComponent();
            }
            // The bound is Count - 1, or 0 when the list is null. With 3 pages the bound is 2, so
            // next shows at indexes 0 and 1 and disappears on the last page; with no list it never
            // shows.
            if (!IsNextButtonHidden && ActiveComponentIndex < (ComponentList?.Count - 1 ?? 0))
            {
                __builder.OpenComponent<Button>(34);
                __builder.AddComponentParameter(35, "IsLeftMarginNeeded", true);
                // Under the guard above, the index test here is always false, so only
                // IsNextButtonDisabled decides.
                __builder.AddComponentParameter(36, "IsDisabled", IsNextButtonDisabled || ActiveComponentIndex >= (ComponentList?.Count - 1 ?? 0));
                __builder.AddComponentParameter(37, "Icon", "navigate_next");
                __builder.AddComponentParameter(38, "onclick", new Action(() =>
                {
                    HandleGoNextClick();
                }
                ));
                __builder.AddAttribute(39, "ChildContent", (RenderFragment)((RenderTreeBuilder __builder2) =>
                {
                    __builder2.AddContent(40, (string)R["Common_Next"]);
                }
                ));
                __builder.CloseComponent();
            }
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
    }

    private void HandleGoNextClick()
    {
        // This lets a page intercept the next click, for example to check its input first, and
        // then call GoToNext itself.
        if (IsExternalNextButtonHandlingEnabled)
        {
            OnNextButtonEvent?.Invoke(this, new EventArgs());
        }
        else
        {
            GoToNext();
        }
    }

    public void GoToNext()
    {
        // The same bound as the render guard keeps the index in range. Even at the last page, a
        // re-render is still requested.
        if (ActiveComponentIndex < (ComponentList?.Count - 1 ?? 0))
        {
            ActiveComponentIndex++;
        }
        InvokeAsyncWithCulture(StateHasChanged);
    }

    public void Reset()
    {
        // The index is cleared before OnReset runs. Its task is not awaited, so the re-render
        // request follows without waiting for the handler to finish.
        ActiveComponentIndex = 0;
        OnReset.InvokeAsync();
        InvokeAsyncWithCulture(StateHasChanged);
    }

    /// <summary>
    /// Each method pair below only sets one flag and requests a re-render; BuildRenderTree reads
    /// the flags on that next render.
    /// </summary>
    public void FooterShow()
    {
        IsFooterHidden = false;
        InvokeAsyncWithCulture(StateHasChanged);
    }

    public void FooterHide()
    {
        IsFooterHidden = true;
        InvokeAsyncWithCulture(StateHasChanged);
    }
    public void ButtonNextShow()
    {
        IsNextButtonHidden = false;
        InvokeAsyncWithCulture(StateHasChanged);
    }

    public void ButtonNextHide()
    {
        IsNextButtonHidden = true;
        InvokeAsyncWithCulture(StateHasChanged);
    }

    public void ButtonNextEnable()
    {
        IsNextButtonDisabled = false;
        InvokeAsyncWithCulture(StateHasChanged);
    }

    public void ButtonNextDisable()
    {
        IsNextButtonDisabled = true;
        InvokeAsyncWithCulture(StateHasChanged);
    }

    public void VerifyCloseEnable()
    {
        IsCloseVerificationDisabled = false;
        InvokeAsyncWithCulture(StateHasChanged);
    }

    public void VerifyCloseDisable()
    {
        IsCloseVerificationDisabled = true;
        InvokeAsyncWithCulture(StateHasChanged);
    }

    /// <summary>
    /// While enabled, clicks on next go to OnNextButtonEvent instead of GoToNext, and the index
    /// stays put until someone calls GoToNext.
    /// </summary>
    public void ExternalNextButtonHandlingEnable()
    {
        IsExternalNextButtonHandlingEnabled = true;
        InvokeAsyncWithCulture(StateHasChanged);
    }

    public void ExternalNextButtonHandlingDisable()
    {
        IsExternalNextButtonHandlingEnabled = false;
        InvokeAsyncWithCulture(StateHasChanged);
    }
}
