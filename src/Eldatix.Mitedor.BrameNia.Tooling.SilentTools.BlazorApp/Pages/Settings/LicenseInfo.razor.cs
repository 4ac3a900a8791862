/*
 * Renders a license status tile for a settings page. BuildRenderTree opens a Tile whose child
 * content is BuildTileContent, which picks one of three layouts from the License parameter: a
 * warning icon when no license is set, an infinity icon with localized text for a perpetual
 * license, or two semicircular gauges for a time-limited one. The limited layout computes
 * remaining days, the offline end date and the gauge color from License and the current UTC clock
 * on each render.
 */
using System;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Eldatix.Mitedor.Common.Localization;
using Eldatix.Mitedor.BrameNia.ClientBackend;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Settings
{
    public class LicenseInfo : Blazor.Components.SubscribingComponent
    {
        /// <summary>
        /// Added as a valueless attribute to every element built here; the same attribute name is
        /// written literally inside the markup strings, so both must change together.
        /// </summary>
        private const string CssScope = "b-aidjti76ha";

        [Parameter]
        public LicenseInformation License { get; set; }

        /// <summary>
        /// Sequence numbers are fixed literals so render diffs can match the same positions across
        /// renders; they must stay constant and unique within each method.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Blazor.Components.Tile>(0);
            builder.AddComponentParameter(1, "CssClass", "place-settings-LicenseInformation");
            builder.AddComponentParameter(2, "Title", (string)R["Settings_WidgetLicense.Title"]);
            // The method group is converted to a RenderFragment delegate, so the null and
            // perpetual checks run each time the Tile renders its content.
            builder.AddAttribute(3, "ChildContent", (RenderFragment)BuildTileContent);
            builder.CloseComponent();
        }

        /// <summary>
        /// Unknown status values fall back to the danger color. License is dereferenced without a
        /// null check; it is reached only through Limited, after BuildTileContent has ruled out
        /// null.
        /// </summary>
        private string GetBarColor() => License.Status switch
        {
            WarningState.None => "var(--bs-primary)",
            WarningState.Warning => "var(--bs-warning)",
            WarningState.Critical => "var(--bs-danger)",
            _ => "var(--bs-danger)"
        };

        /// <summary>
        /// The cast truncates toward zero, so 10.9 days left gives 10 and 0.5 days past expiry
        /// gives 0, while 1.5 days past gives -1.
        /// </summary>
        private int DaysLeftLicense => (int)(License.ExpirationDate - DateTime.UtcNow).TotalDays;
        /// <summary>
        /// Null only when License is null; e.g. a last online validation plus 30 offline days gives
        /// a date 30 days after that validation.
        /// </summary>
        private DateTime? OfflineEndDate => License?.LastValidatedOnlineDate.AddDays(License.OfflineNumberOfDays);

        /// <summary>
        /// Paired with the clamp on the first gauge's value: 400 days left shows 365 with a "+"
        /// unit, while 365 or fewer shows the exact count with no unit.
        /// </summary>
        private string Unit => DaysLeftLicense <= 365 ? string.Empty : "+";

        private void BuildTileContent(RenderTreeBuilder builder)
        {
            // Null is checked first because the perpetual flag and every limited-license value
            // read from License.
            if (License == null) { Not_ready(builder); return; }
            if (License.IsPerpetual) { Perpetual(builder); return; }
            Limited(builder);
        }

        private void Not_ready(RenderTreeBuilder builder)
        {
            builder.AddMarkupContent(4,
                "<div class=\"h-100 w-100 d-grid place-items-center scrollable\" b-aidjti76ha>" +
                "<div class=\"text-center perpetual-container\" b-aidjti76ha>" +
                "<span class=\"material-icons md-48 text-warning\" b-aidjti76ha>\n                    cancel\n                </span>" +
                "</div></div>");
        }

        private void Perpetual(RenderTreeBuilder builder)
        {
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "h-100 w-100 d-grid place-items-center scrollable");
            builder.AddAttribute(12, CssScope);

            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "text-center perpetual-container");
            builder.AddAttribute(15, CssScope);
            builder.AddMarkupContent(16, "<span class=\"material-icons md-48\" b-aidjti76ha>\n                        all_inclusive\n                    </span>\n                    ");

            builder.OpenElement(17, "p");
            builder.AddAttribute(18, "class", "text-muted perpetual-text");
            builder.AddAttribute(19, CssScope);
            builder.AddContent(20, (string)R["Common_Perpetual"]);
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        private void Limited(RenderTreeBuilder builder)
        {
            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "h-100 w-100 d-grid place-items-center scrollable limited-license-container");
            builder.AddAttribute(32, CssScope);

            builder.OpenElement(33, "div");
            builder.AddAttribute(34, "class", "h-100 w-100 d-grid place-items-center maxhlimit");
            builder.AddAttribute(35, CssScope);
            builder.OpenComponent<Blazor.Components.Graphs.GraphSemiCircular>(36);
            // Only the upper end is clamped, so an expired license passes zero or a negative value
            // against the 0 minimum.
            builder.AddComponentParameter(37, "Value", (double)(DaysLeftLicense > 365 ? 365 : DaysLeftLicense));
            builder.AddComponentParameter(38, "MinValue", 0d);
            builder.AddComponentParameter(39, "MaxValue", 365d);
            builder.AddComponentParameter(40, "ValueFormat", "F0");
            builder.AddComponentParameter(41, "Unit", Unit);
            builder.AddComponentParameter(42, "Scale", 1d);
            builder.AddComponentParameter(43, "Color", GetBarColor());
            // The "d" format with IAppCulture.PcCulture gives a short date in that culture's
            // pattern.
            builder.AddComponentParameter(44, "MarkerDescription", License?.ExpirationDate.ToString("d", IAppCulture.PcCulture));
            builder.AddComponentParameter(45, "StrokeWidth", 0.4);
            builder.AddComponentParameter(46, "IsWhitespaceBeforeUnit", false);
            builder.CloseComponent();
            builder.CloseElement();

            builder.AddMarkupContent(47, "\n                ");

            builder.OpenElement(48, "div");
            builder.AddAttribute(49, "class", "h-100 w-100 d-grid place-items-center maxhlimit");
            builder.AddAttribute(50, CssScope);
            builder.OpenComponent<Blazor.Components.Graphs.GraphSemiCircular>(51);
            // This gauge's range comes from the license itself and it sets no Unit, unlike the
            // first gauge.
            builder.AddComponentParameter(52, "Value", (double)License.OfflineNumberOfDaysRemaining);
            builder.AddComponentParameter(53, "MinValue", 0d);
            builder.AddComponentParameter(54, "MaxValue", (double)License.OfflineNumberOfDays);
            builder.AddComponentParameter(55, "ValueFormat", "F0");
            builder.AddComponentParameter(56, "Scale", 1d);
            builder.AddComponentParameter(57, "MarkerDescription", OfflineEndDate?.ToString("d", IAppCulture.PcCulture));
            builder.AddComponentParameter(58, "Color", GetBarColor());
            builder.AddComponentParameter(59, "StrokeWidth", 0.4);
            builder.AddComponentParameter(60, "IsWhitespaceBeforeUnit", false);
            builder.CloseComponent();
            builder.CloseElement();

            builder.AddMarkupContent(61, "\n                ");

            // The two captions follow the two gauges in the same order: license end date first,
            // then offline days.
            builder.OpenElement(62, "span");
            builder.AddAttribute(63, "class", "small text-muted text-center");
            builder.AddAttribute(64, CssScope);
            builder.AddContent(65, (string)R["Settings_License_End_Date.Text"]);
            builder.CloseElement();

            builder.AddMarkupContent(66, "\n                ");

            builder.OpenElement(67, "span");
            builder.AddAttribute(68, "class", "small text-muted text-center");
            builder.AddAttribute(69, CssScope);
            builder.AddContent(70, (string)R["Settings_License_Offline_Days.Text"]);
            builder.CloseElement();

            // Closes the outer container opened at the start of this method.
            builder.CloseElement();
        }
    }
}
