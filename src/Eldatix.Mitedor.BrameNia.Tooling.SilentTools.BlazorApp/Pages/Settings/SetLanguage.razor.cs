/*
 * Offers a dropdown of the supported UI cultures and applies the chosen one. The dropdown does not
 * change SelectedCulture itself; it reports the pick through SelectedCultureChanged, and the
 * parent must pass the value back. SetCulture then updates the localization default and the app
 * culture. In a server context it forces a load of the /Culture/SetCulture endpoint with the
 * culture and a return path. Otherwise it stores the language in UserPreferences and reloads the
 * current page. A restart notice appears while the selection differs from the culture captured at
 * initialization, outside server context.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Options;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.Common.Localization;
using System.Globalization;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Data;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Settings
{
    public class SetLanguage : ComponentBase
    {
        [Inject] ISettingsManager settingsManager { get; set; } = default!;
        [Inject] private IOptions<RequestLocalizationOptions> LocOptions { get; set; } = default!;
        [Inject] private ILocalizer R { get; set; } = default!;
        [Inject] private IAppCulture appCulture { get; set; } = default!;
        [Inject] private NavigationManager navigationManager { get; set; } = default!;

        [Parameter] public CultureInfo? SelectedCulture { get; set; }
        [Parameter] public EventCallback<CultureInfo?> SelectedCultureChanged { get; set; }

        /// <summary>
        /// Snapshot of SelectedCulture taken once in OnInitialized; the render compares against it
        /// to decide whether to show the restart notice.
        /// </summary>
        CultureInfo? originalCulture;
        private CultureInfo[] cultureInfos = default!;

        /// <summary>
        /// e.Value is the option's value attribute, which holds culture.Name, so choosing "de-DE"
        /// builds CultureInfo("de-DE") and hands it to the parent.
        /// </summary>
        private void OnSelected(ChangeEventArgs e)
        {
            var ci = new CultureInfo((string)e.Value!);
            SelectedCultureChanged.InvokeAsync(ci);
        }
        /// <summary>
        /// Requires SelectedCulture to be non-null, since it is dereferenced without a check. The
        /// forced navigation in either branch reloads the app so the new culture takes effect.
        /// </summary>
        public void SetCulture()
        {
            var culture = SelectedCulture!;
            var cultureName = culture.Name;
            LocOptions.Value.SetDefaultCulture(cultureName);

            // Keeps only the path and query of the current address, for example "/settings?tab=1"
            // from a full URI, so the redirect stays relative.
            string postbackUrl = new Uri(navigationManager.Uri).GetComponents(
                UriComponents.PathAndQuery, UriFormat.Unescaped);

            // Both values are escaped; with culture "fr-FR" and path "/settings" the query becomes
            // "?culture=fr-FR&redirectUri=%2Fsettings".
            string query = $"?culture={Uri.EscapeDataString(cultureName)}&" +
                $"redirectUri={Uri.EscapeDataString(postbackUrl)}";

            appCulture.UICulture = culture;
            if (appCulture.IsServerContext)
            {
                navigationManager.NavigateTo($"/Culture/SetCulture{query}", forceLoad: true);
            }
            else
            {
                // Outside server context the choice is persisted through the settings manager
                // before the reload, so the page that loads afterwards can read the new Language.
                var userPrefs = settingsManager.GetSettings<UserPreferences>();
                userPrefs.Language = cultureName;
                settingsManager.SaveSettings(userPrefs);
                navigationManager.NavigateTo(postbackUrl, forceLoad: true);
            }
        }

        protected override void OnInitialized()
        {
            // The supported culture list is copied once into an array that fixes the order of the
            // options; the null-forgiving operator assumes the options configure
            // SupportedUICultures.
            cultureInfos = LocOptions.Value.SupportedUICultures!.ToArray();
            originalCulture = SelectedCulture;
            base.OnInitialized();
        }

        protected override void OnParametersSet()
        {
            base.OnParametersSet();
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "mt-1 w-fit-content");

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "d-flex bg-dark justify-content-center align-items-center rounded-btn");
            builder.AddMarkupContent(4, "<span class=\"material-icons text-light mx-2\">language</span>");

            builder.OpenElement(5, "select");
            builder.AddAttribute(6, "class", "btn btn-primary");
            builder.AddAttribute(7, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnSelected));
            foreach (var culture in cultureInfos)
            {
                builder.OpenElement(8, "option");
                builder.AddAttribute(9, "value", culture.Name);
                // Exactly the option whose name equals SelectedCulture.Name is marked selected,
                // and SelectedCulture must not be null here either.
                builder.AddAttribute(10, "selected", culture.Name == SelectedCulture!.Name);
                builder.AddContent(11, culture.NativeName);
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "position-relative");
            // The invisible two-line placeholder gives the relative container a fixed height, so
            // the absolutely positioned notice below can appear or vanish without shifting the
            // layout.
            builder.AddMarkupContent(14, "<div class=\"small invisible\">&nbsp;<br>&nbsp;</div>");
            // Cultures are compared by LCID, and null-conditional access makes two nulls count as
            // equal. The notice is suppressed in server context because that path reloads through
            // the endpoint immediately.
            if (SelectedCulture?.LCID != originalCulture?.LCID && !appCulture.IsServerContext)
            {
                builder.OpenElement(15, "div");
                builder.AddAttribute(16, "class", "position-absolute top-0 mt-1 text-muted small");
                builder.AddContent(17, (string)R["Settings_Pending_Restart"]);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
    }
}
