/*
 * Displays the terms and conditions with Quit and Accept buttons inside a full-screen tile, and
 * renders a language-selection modal beside it. Accepting copies the app state's SLAA version into
 * the stored customer settings and calls SetUserMustAcceptSlaa. If no version had been stored
 * before, the user counts as first-time and the language modal opens; otherwise the app reloads at
 * the root. While the modal is active the tile renders no content. The modal's culture is set
 * after the first render and applied through the child SetLanguage component when the modal's exit
 * callback fires.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Input;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Modal;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Data;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Settings;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.SilentToolsPlus;
using Eldatix.Mitedor.Common.Localization;
using System;
using Microsoft.Extensions.Options;
using Microsoft.AspNetCore.Builder;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.AcceptSlaa;

public class AcceptSlaa : ComponentBase
{
    [Inject]
    private IOptions<RequestLocalizationOptions> localizationOptions { get; set; }

    [Inject]
    private ISettingsManager SettingsManager { get; set; }

    [Inject]
    private Common.Localization.IAppCulture appCulture { get; set; }

    [Inject]
    private Microsoft.JSInterop.IJSRuntime JSRuntime { get; set; }

    [Inject]
    private IWindowManager WindowManager { get; set; }

    [Inject]
    private ILocalizer R { get; set; }

    [Inject]
    private AppState appState { get; set; }

    [Inject]
    private NavigationManager NavManager { get; set; }

    /// <summary>
    /// Filled by the reference capture after each render, so it is null during the first render.
    /// </summary>
    private Tile tile;

    /// <summary>
    /// Captured reference to the modal's SetLanguage child; HandleApplicationSettingsModalResponse
    /// calls SetCulture through it.
    /// </summary>
    private SetLanguage setLanguage;

    /// <summary>
    /// Two-way bound to SetLanguage: passed down as SelectedCulture and overwritten by its
    /// SelectedCultureChanged callback.
    /// </summary>
    private System.Globalization.CultureInfo selectedCulture;

    private System.Globalization.CultureInfo oldCulture;

    /// <summary>
    /// Captured modal reference; it stays null until the first render completes.
    /// </summary>
    private ModalGeneric SetLanguageModal { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Tile>(0);
        builder.AddComponentParameter(1, "CssClass", "vh-100 w-100 bg-transparent");
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(tileContent =>
        {
            // The check uses "!= true" so the terms also show when the modal reference is still
            // null on the first render. Once the modal is active, the tile renders no content.
            if (this.SetLanguageModal?.IsActive != true)
            {
                tileContent.OpenComponent<TermsAndConditionsContainer>(3);
                tileContent.CloseComponent();
                tileContent.AddMarkupContent(4, " ");

                tileContent.OpenElement(5, "div");
                tileContent.AddAttribute(6, "class", "mt-3 text-end");

                tileContent.OpenComponent<Button>(7);
                tileContent.AddComponentParameter(8, "Color", ButtonColor.Secondary);
                tileContent.AddComponentParameter(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
                {
                    this.WindowManager.QuitApplication(this.JSRuntime);
                }));
                tileContent.AddAttribute(10, "ChildContent", (RenderFragment)(buttonContent => buttonContent.AddContent(11, (string)this.R["Common_QuitApplication"])));
                tileContent.CloseComponent();

                tileContent.AddMarkupContent(12, " ");

                tileContent.OpenComponent<Button>(13);
                tileContent.AddComponentParameter(14, "IsLeftMarginNeeded", true);
                // SetHasAcceptedSlaa either opens the language modal or reloads the app.
                tileContent.AddComponentParameter(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, this.SetHasAcceptedSlaa));
                tileContent.AddAttribute(16, "ChildContent", (RenderFragment)(buttonContent => buttonContent.AddContent(17, (string)this.R["Common_Accept"])));
                tileContent.CloseComponent();

                tileContent.CloseElement();
            }
        }));
        builder.AddComponentReferenceCapture(18, value => this.tile = (Tile)value);
        builder.CloseComponent();

        builder.AddMarkupContent(19, " ");

        builder.OpenComponent<ModalGeneric>(20);
        // The handler ignores the bool it receives and applies the selected culture whatever the
        // response is.
        builder.AddComponentParameter(21, "ExitEvent", EventCallback.Factory.Create<bool>(this, this.HandleApplicationSettingsModalResponse));
        // Close and cancel are hidden and light dismiss is off, which leaves the verify button,
        // labelled OK, as the visible exit.
        builder.AddComponentParameter(22, "IsCloseButtonHidden", true);
        builder.AddComponentParameter(23, "IsCancelButtonHidden", true);
        builder.AddComponentParameter(24, "IsVerifyButtonHidden", false);
        builder.AddComponentParameter(25, "IsLightDismissEnabled", false);
        builder.AddComponentParameter(26, "TextButtonCancel", (string)this.R["Button_Cancel"]);
        builder.AddComponentParameter(27, "TextButtonVerify", (string)this.R["Button_OK"]);
        builder.AddComponentParameter(28, "ModalSize", ModalSize.Large);
        builder.AddComponentParameter(29, "TextTitle", (string)this.R["Settings_WidgetLanguage.Title"]);
        builder.AddAttribute(30, "ChildContent", (RenderFragment)(modalContent =>
        {
            modalContent.OpenElement(31, "div");
            modalContent.AddAttribute(32, "class", "contentGrid container");
            modalContent.OpenElement(33, "div");
            modalContent.OpenElement(34, "div");
            modalContent.OpenElement(35, "div");

            modalContent.OpenElement(36, "small");
            modalContent.AddAttribute(37, "class", "text-muted mb-2");
            modalContent.AddContent(38, (string)this.R["Settings_WidgetLanguage.Title"]);
            modalContent.CloseElement();

            modalContent.AddMarkupContent(39, " ");

            modalContent.OpenComponent<SetLanguage>(40);
            modalContent.AddComponentParameter(41, "SelectedCulture", this.selectedCulture);
            // Raising this EventCallback re-renders this component, which passes the new culture
            // back down as SelectedCulture.
            modalContent.AddComponentParameter(42, "SelectedCultureChanged", EventCallback.Factory.Create<System.Globalization.CultureInfo>(this, value => this.selectedCulture = value));
            modalContent.AddComponentReferenceCapture(43, value => this.setLanguage = (SetLanguage)value);
            modalContent.CloseComponent();

            modalContent.CloseElement();
            modalContent.CloseElement();
            modalContent.CloseElement();
            modalContent.CloseElement();
        }));
        builder.AddComponentReferenceCapture(44, value => this.SetLanguageModal = (ModalGeneric)value);
        builder.CloseComponent();
    }

    private void SetHasAcceptedSlaa()
    {
        var info = SettingsManager.GetSettings<CustomerInformation>();

        // This must be computed before the overwrite below. Otherwise the stored version would
        // never be null here and IsFirstUse would always be false. For example, a stored null
        // gives IsFirstUse true.
        this.appState.IsFirstUse = info.LastAcceptedSlaaVersion == null;

        info.LastAcceptedSlaaVersion = this.appState.SlaaVersion;

        SettingsManager.SaveSettings(info);

        this.appState.SetUserMustAcceptSlaa();

        if (appState.IsFirstUse == true)
        {
            // The null-conditional call skips activation if the modal reference has not been
            // captured.
            SetLanguageModal?.Activate();
        }
        else
        {
            // forceLoad makes a full page reload from the root instead of client-side navigation.
            this.NavManager.NavigateTo("/", forceLoad: true);
            return;
        }
    }

    protected override void OnAfterRender(bool firstRender)
    {
        base.OnAfterRender(firstRender);
        if (firstRender)
        {
            // The current UI culture is used only if the supported-cultures list contains it.
            // Otherwise en-US is used, and a missing options value or list also gives en-US. For
            // example, de-DE absent from the list gives en-US. Setting the field here does not
            // re-render, so SetLanguage receives the value on this component's next render.
            var defaultOption = this.localizationOptions?.Value?.SupportedCultures?.Contains(this.appCulture.UICulture) ?? false ? this.appCulture.UICulture : new System.Globalization.CultureInfo("en-US");
            this.selectedCulture = defaultOption;
        }
    }

    protected override void OnParametersSet()
    {
        base.OnParametersSet();
    }

    private void HandleApplicationSettingsModalResponse(bool response)
    {
        // The null-conditional call covers a SetLanguage reference that has not been captured yet.
        this.setLanguage?.SetCulture();
    }
}
