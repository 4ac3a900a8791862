/*
 * Blazor component that shows the setup's target diameter as invariant-culture text and writes
 * typed text back only when it parses as a number.
 */
using Microsoft.AspNetCore.Components;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.NPass.Data;
using System.Globalization;


namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.NPass
{
    public partial class NPass_ToleranceSelector : ComponentBase
    {
        [Parameter, EditorRequired]
        public NPassSetup Setup { get; set; }

        [Parameter]
        public string CssClass { get; set; }

        /// <summary>
        /// Invariant culture keeps the decimal separator as a period, matching how
        /// SetTargetDiameter parses.
        /// </summary>
        string GetTargetDiameter => Setup.TargetDiameter.ToString(System.Globalization.CultureInfo.InvariantCulture);
        void SetTargetDiameter(string value)
        {

            // Text that fails to parse, such as an empty string, is ignored and the previous
            // diameter stays; AllowThousands lets "1,250.5" parse as 1250.5.
            if (double.TryParse(value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var parsed))
                Setup.TargetDiameter = parsed;
        }
        
    }
}
