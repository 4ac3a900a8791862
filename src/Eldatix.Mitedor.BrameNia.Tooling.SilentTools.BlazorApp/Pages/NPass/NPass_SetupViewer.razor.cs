/*
 * Renders a compact read-only table of the current set-up, reading Setup and Settings from the
 * cascaded NPassData. Each row pairs a localized label with a value formatted through
 * Setup.RoundToDigitsStringFormater and followed by the unit string. Tolerance rows also show
 * their limits, and the target diameter is shown with one more decimal place than the other
 * values. Rows for the programmed diameter of each pass are appended only when wear-and-offset
 * mode is selected.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.NPass
{
    public class NPass_SetupViewer : ComponentBase
    {
        /// <summary>
        /// Added to each rendered element, including the inline br markup below, so that the styles
        /// scoped to this component match.
        /// </summary>
        private const string ScopeAttribute = "b-uanu7v9xoo";

        /// <summary>
        /// Has to be supplied by an ancestor: BuildRenderTree dereferences it, its Settings and its
        /// Setup without null checks.
        /// </summary>
        [CascadingParameter]
        public Data.NPassData NPassData { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Short locals for the localized labels and the set-up values used in every row below.
            var strings = NPassData.Settings.Strings;
            var setup = NPassData.Setup;

            builder.OpenElement(0, "table");
            builder.AddAttribute(1, "class", "table-sm text-muted table-borderless");
            builder.AddAttribute(2, ScopeAttribute);
            builder.OpenElement(3, "tbody");
            builder.AddAttribute(4, "class", "text-sm-left small p-4");
            builder.AddAttribute(5, ScopeAttribute);

            // initial measured diameter
            builder.OpenElement(6, "tr");
            builder.AddAttribute(7, ScopeAttribute);
            builder.OpenElement(8, "th");
            builder.AddAttribute(9, ScopeAttribute);
            builder.AddContent(10, strings.Diameter_Initial_Measured);
            builder.CloseElement();
            builder.AddMarkupContent(11, "\n            ");
            builder.OpenElement(12, "td");
            builder.AddAttribute(13, "class", "text-end px-4");
            builder.AddAttribute(14, ScopeAttribute);
            builder.AddContent(15, setup.InitialMeasuredDiameter.ToString(setup.RoundToDigitsStringFormater));
            builder.AddContent(16, " ");
            builder.AddContent(17, NPassData.Settings.Units.UnitString);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(18, "\n        ");

            // nominal target diameter
            builder.OpenElement(19, "tr");
            builder.AddAttribute(20, ScopeAttribute);
            builder.OpenElement(21, "th");
            builder.AddAttribute(22, ScopeAttribute);
            builder.AddContent(23, strings.Diameter_Target_Nominal);
            builder.CloseElement();
            builder.AddMarkupContent(24, "\n            ");
            builder.OpenElement(25, "td");
            builder.AddAttribute(26, "class", "text-end px-4");
            builder.AddAttribute(27, ScopeAttribute);
            builder.AddContent(28, setup.TargetDiameterNominal.ToString(setup.RoundToDigitsStringFormater));
            builder.AddContent(29, " ");
            builder.AddContent(30, NPassData.Settings.Units.UnitString);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(31, "\n        ");

            // upper tolerance and limit
            builder.OpenElement(32, "tr");
            builder.AddAttribute(33, ScopeAttribute);
            builder.OpenElement(34, "th");
            builder.AddAttribute(35, ScopeAttribute);
            builder.AddContent(36, strings.Tolerance_Upper);
            // The header puts the tolerance label and "(Limit)" on two lines; the br carries the
            // scope attribute inline because it is raw markup.
            builder.AddMarkupContent(37, " <br b-uanu7v9xoo> (");
            builder.AddContent(38, strings.Limit);
            builder.AddContent(39, ")");
            builder.CloseElement();
            builder.AddMarkupContent(40, "\n            ");
            builder.OpenElement(41, "td");
            builder.AddAttribute(42, "class", "text-end px-4");
            builder.AddAttribute(43, ScopeAttribute);
            // Builds "tolerance unit <br /> (limit" as one string. The unit after the limit and
            // the closing parenthesis are added separately below. With a three-decimal formatter,
            // unit "mm", tolerance 0.01 and limit 20.01, the cell reads "0.010mm", a line break,
            // then "(20.010 mm)".
            string upperText = setup.UpperTolerance.ToString(setup.RoundToDigitsStringFormater)
                + NPassData.Settings.Units.UnitString
                + " <br /> ("
                + setup.UpperToleranceLimit.ToString(setup.RoundToDigitsStringFormater);
            // Wrapped in MarkupString so the br becomes a line break instead of visible text; the
            // content that follows is added as plain text.
            builder.AddContent(44, new MarkupString(upperText));
            builder.AddContent(45, " ");
            builder.AddContent(46, NPassData.Settings.Units.UnitString);
            builder.AddContent(47, ")");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(48, "\n        ");

            // lower tolerance and limit
            builder.OpenElement(49, "tr");
            builder.AddAttribute(50, ScopeAttribute);
            builder.OpenElement(51, "th");
            builder.AddAttribute(52, ScopeAttribute);
            builder.AddContent(53, strings.Tolerance_Lower);
            builder.AddMarkupContent(54, " <br b-uanu7v9xoo>(");
            builder.AddContent(55, strings.Limit);
            builder.AddContent(56, ")");
            builder.CloseElement();
            builder.AddMarkupContent(57, "\n            ");
            builder.OpenElement(58, "td");
            builder.AddAttribute(59, "class", "text-end px-4");
            builder.AddAttribute(60, ScopeAttribute);
            // Same layout as the upper row, using the lower tolerance and its limit.
            string lowerText = setup.LowerTolerance.ToString(setup.RoundToDigitsStringFormater)
                + NPassData.Settings.Units.UnitString
                + " <br /> ("
                + setup.LowerToleranceLimit.ToString(setup.RoundToDigitsStringFormater);
            builder.AddContent(61, new MarkupString(lowerText));
            builder.AddContent(62, " ");
            builder.AddContent(63, NPassData.Settings.Units.UnitString);
            builder.AddContent(64, ")");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(65, "\n        ");

            // target diameter, one digit finer
            builder.OpenElement(66, "tr");
            builder.AddAttribute(67, ScopeAttribute);
            builder.OpenElement(68, "th");
            builder.AddAttribute(69, ScopeAttribute);
            builder.AddContent(70, strings.Diameter_Target);
            builder.CloseElement();
            builder.AddMarkupContent(71, "\n            ");
            builder.OpenElement(72, "td");
            builder.AddAttribute(73, "class", "text-end px-4");
            builder.AddAttribute(74, ScopeAttribute);
            // Formats with a fixed-point specifier one digit longer than RoundToDigits. For
            // example, RoundToDigits 3 gives "F4", which turns 12.34567 into "12.3457".
            builder.AddContent(75, setup.TargetDiameter.ToString("F" + (setup.RoundToDigits + 1).ToString()));
            builder.AddContent(76, " ");
            builder.AddContent(77, NPassData.Settings.Units.UnitString);
            builder.CloseElement();
            builder.CloseElement();

            // These rows follow the set-up's own mode flag, matching the per-pass inputs shown on
            // the set-up tile.
            if (setup.IsWearAndOffsetSelected)
            {
                for (int passIndex = 0; passIndex < setup.ProgramDiameters.Count; passIndex++)
                {
                    builder.OpenElement(78, "tr");
                    builder.AddAttribute(79, ScopeAttribute);
                    builder.OpenElement(80, "th");
                    builder.AddAttribute(81, ScopeAttribute);
                    // The pass label comes from a format string with a 1-based pass number, so
                    // index 0 fills the placeholder with "1".
                    builder.AddContent(82, string.Format(strings.ProgrammedDiameter_Pass, (passIndex + 1).ToString()));
                    builder.CloseElement();
                    builder.AddMarkupContent(83, "\n                    ");
                    builder.OpenElement(84, "td");
                    builder.AddAttribute(85, "class", "text-end px-4");
                    builder.AddAttribute(86, ScopeAttribute);
                    builder.AddContent(87, setup.ProgramDiameters[passIndex].ToString(setup.RoundToDigitsStringFormater));
                    builder.AddContent(88, " ");
                    builder.AddContent(89, NPassData.Settings.Units.UnitString);
                    builder.CloseElement();
                    builder.CloseElement();
                }
            }

            // Closes the tbody and then the table.
            builder.CloseElement();
            builder.CloseElement();
        }
    }
}
