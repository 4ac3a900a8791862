/*
 * Three Blazor components build their markup by hand with RenderTreeBuilder for the N-Pass pages.
 * NPass_Result lays out three tiles. The first shows the measured and target diameters, a graph
 * and a restart button, and colors the measured value by a marker position worked out in
 * OnParametersSet. The other two tiles each wrap one child component in a centered container.
 * NPass_HistoryTable renders the cascaded PassHistory as a table with one column per finished
 * pass. NPass_InputField puts a numeric input inside an EditForm that has its own EditContext,
 * shows an error text supplied by the caller as a validation message, and reports each edit
 * through one of two callbacks chosen by KeyValue.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using System.Linq.Expressions;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared.Input;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.NPass.Data;
using System.Globalization;
using Microsoft.JSInterop;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.NPass
{
    /// <summary>
    /// Blazor component wrapping the view for showing measured pass result and history.
    /// </summary>
    public class NPass_Result : ComponentBase
    {
        #region State

        /// <summary>
        /// Double value for setting the horizontal position of the result arrow marker.
        /// </summary>
        private double resultArrowPosition;

        #endregion

        #region Parameters
        /// <summary>
        /// Cascaded reference to the current N-Pass data object.
        /// </summary>
        [CascadingParameter]
        public NPassData NPassData { get; set; }
        #endregion
        #region Rendering

        /// <summary>
        /// Sequence numbers stay distinct and fixed for each frame so Blazor's diff can match
        /// frames between renders. The ChildContent fragments run inside each Tile's own render
        /// tree, so BuildResultContent's range 5–47 and the CenteredContent ranges do not clash
        /// with the Tile frames here.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Eldatix.Mitedor.BrameNia.Blazor.Components.Tile>(0);
            builder.AddComponentParameter(1, "CssClass", "place-npass-result");
            // NPassData must have been supplied by an ancestor's cascading value before the first
            // render, because every tile dereferences it directly.
            builder.AddComponentParameter(2, "Title", NPassData.Settings.Strings.Result);
            builder.AddComponentParameter(3, "InfoURL", "npass/finish");
            // The method group becomes a RenderFragment that runs each time the Tile renders, so
            // it reads the resultArrowPosition current at that moment.
            builder.AddAttribute(4, "ChildContent", (RenderFragment)BuildResultContent);
            builder.CloseComponent();
            builder.AddMarkupContent(48, "\n\n");

            builder.OpenComponent<Eldatix.Mitedor.BrameNia.Blazor.Components.Tile>(49);
            builder.AddComponentParameter(50, "CssClass", "place-npass-pass-setup");
            builder.AddComponentParameter(51, "Title", NPassData.Settings.Strings.SetupInformation);
            // CenteredContent(53) uses sequences 53 to 59, which is why the next frame here starts
            // at 60; the history tile does the same with 65 to 71.
            builder.AddAttribute(52, "ChildContent", CenteredContent<NPass_SetupViewer>(53));
            builder.CloseComponent();
            builder.AddMarkupContent(60, "\n\n");

            builder.OpenComponent<Eldatix.Mitedor.BrameNia.Blazor.Components.Tile>(61);
            builder.AddComponentParameter(62, "CssClass", "place-npass-pass-history");
            builder.AddComponentParameter(63, "Title", NPassData.Settings.Strings.PassHistory);
            builder.AddAttribute(64, "ChildContent", CenteredContent<NPass_HistoryTable>(65));
            builder.CloseComponent();
        }

        private void BuildResultContent(RenderTreeBuilder builder)
        {
            // The result counts as in tolerance when the marker position lies in [0, 1). For
            // example 0.4 gives green, while 1.0 or -0.2 gives the danger color. Before any
            // current pass has been seen the field is still 0, so it counts as in tolerance.
            var isInTolerance = resultArrowPosition < 1d && resultArrowPosition >= 0d;

            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "container h-100 text-center d-grid align-content-center");

            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "row");
            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "col");
            builder.AddAttribute(11, "style", "color: " + (isInTolerance ? "lawngreen" : "var(--bs-danger)"));
            builder.OpenElement(12, "h1");
            builder.AddAttribute(13, "class", "m-0 fw-normal");
            // The measured diameter is formatted with the setup's rounding format string, the same
            // format used for the target diameter below, so both numbers show the same digits.
            builder.AddContent(14, NPassData.CurrentPass.MeasuredDiameterAfterPassPrevious.ToString(NPassData.Setup.RoundToDigitsStringFormater));
            builder.AddContent(15, " ");
            builder.OpenElement(16, "small");
            builder.AddContent(17, NPassData.Settings.Units.UnitString);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(18, "\n                ");
            builder.OpenElement(19, "label");
            builder.AddAttribute(20, "for", "NPassFinalDiameter");
            builder.AddAttribute(21, "class", "col-form-label p-0");
            builder.AddContent(22, NPassData.Settings.Strings.Diameter_Final);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(23, "\n        ");

            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "row");
            // The graph gets no parameters from here.
            builder.OpenComponent<NPass_ResultGraph>(26);
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(27, "\n        ");

            builder.OpenElement(28, "div");
            builder.AddAttribute(29, "class", "row text-muted");
            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "col");
            builder.OpenElement(32, "label");
            builder.AddAttribute(33, "for", "NPassFinalDeviation");
            builder.AddAttribute(34, "class", "col-form-label p-0");
            builder.AddContent(35, NPassData.Settings.Strings.Diameter_Target);
            builder.CloseElement();
            builder.AddMarkupContent(36, "\n                ");
            builder.OpenElement(37, "h1");
            builder.AddAttribute(38, "class", "m-0");
            builder.AddContent(39, NPassData.Setup.TargetDiameter.ToString(NPassData.Setup.RoundToDigitsStringFormater));
            builder.AddContent(40, " ");
            builder.OpenElement(41, "small");
            builder.AddContent(42, NPassData.Settings.Units.UnitString);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // Closes the outer container div opened at sequence 5, after the three rows.
            builder.CloseElement();
            builder.AddMarkupContent(43, "\n    ");

            builder.OpenElement(44, "div");
            builder.AddAttribute(45, "class", "text-end");
            builder.OpenComponent<NPass_RestartButton>(46);
            builder.AddComponentParameter(47, "isPrimaryButton", true);
            builder.CloseComponent();
            builder.CloseElement();
        }

        /// <summary>
        /// Creates a centered, scrollable container holding a single child component.
        /// </summary>
        private static RenderFragment CenteredContent<TComponent>(int sequence) where TComponent : IComponent
        {
            // The lambda captures sequence, so the returned fragment emits the same numbers on
            // every render. It uses sequence to sequence+6, and the caller must leave that range
            // free.
            return builder =>
            {
                builder.OpenElement(sequence, "div");
                builder.AddAttribute(sequence + 1, "class", "container overflow-auto p-0 h-100 d-grid align-content-center");
                builder.OpenElement(sequence + 2, "div");
                builder.AddAttribute(sequence + 3, "class", "row  align-items-center");
                builder.OpenElement(sequence + 4, "div");
                builder.AddAttribute(sequence + 5, "class", "col d-grid justify-content-center");
                builder.OpenComponent<TComponent>(sequence + 6);
                builder.CloseComponent();
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            };
        }
        #endregion
        #region Overrides

        /// <summary>
        /// Only forwards to the base implementation; nothing runs after render.
        /// </summary>
        protected override void OnAfterRender(bool firstRender)
        {

            base.OnAfterRender(firstRender);






        }

        /// <summary>
        /// Runs before each render that follows new parameters, so the marker position and the
        /// tolerance color agree with the current pass. If CurrentPass is null, the previous
        /// position is kept.
        /// </summary>
        protected override void OnParametersSet()
        {
            var currentPass = NPassData.CurrentPass;
            if (currentPass != null)
            {
                resultArrowPosition = NPassMath.CalculateMarkerPositionResult(NPassData.Setup, currentPass);
            }

            base.OnParametersSet();
        }
        #endregion 
    }
    /// <summary>
    /// Blazor component wrapping the pass history table
    /// </summary>
    public class NPass_HistoryTable : ComponentBase
    {
        #region Parameters
        /// <summary>
        /// Cascaded reference to the current data object.
        /// </summary>

        [CascadingParameter]
        public NPassData NPassData { get; set; }
        #endregion
        #region Rendering

        /// <summary>
        /// With fewer than two history entries, nothing is rendered and the tile stays empty.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            if (NPassData.PassHistory.Count <= 1)
            {
                return;
            }

            builder.OpenElement(0, "table");
            builder.AddAttribute(1, "class", "table-sm text-muted table-borderless");
            builder.OpenElement(3, "tbody");
            builder.AddAttribute(4, "class", "p-4");

            builder.OpenElement(6, "tr");
            builder.OpenElement(8, "th");
            builder.AddAttribute(9, "scope", "col");
            builder.AddAttribute(10, "class", "px-4");
            builder.AddContent(12, NPassData.Settings.Strings.Pass);
            builder.AddContent(13, " #");
            builder.CloseElement();
            // Header columns skip the first entry and are numbered by list index. With four
            // entries the headers read 1, 2, 3. IndexOf returns the first equal entry, so two
            // equal entries would show the same number.
            foreach (var pass in NPassData.PassHistory.Skip(1))
            {
                builder.OpenElement(14, "th");
                builder.AddAttribute(15, "scope", "col");
                builder.AddAttribute(16, "class", "text-center px-4");
                builder.AddContent(18, NPassData.PassHistory.IndexOf(pass));
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(19, "\n        ");

            // Each row gets its own block of sequence numbers: BuildValueRow uses sequence to
            // sequence+12. So 20 ends at 32, 34 ends at 46, 48 ends at 60 and 61 ends at 73, and
            // the markup frames sit in the gaps.
            BuildValueRow(builder, 20, NPassData.Settings.Strings.Diameter_Target_Calculated,
                pass => pass.ToolDiameterPassThis.ToString(NPassData.Setup.RoundToDigitsStringFormater));
            builder.AddMarkupContent(33, "\n        ");

            BuildValueRow(builder, 34, NPassData.Settings.Strings.Diameter_Measured,
                pass => pass.MeasuredDiameterAfterPassThis.ToString(NPassData.Setup.RoundToDigitsStringFormater));
            builder.AddMarkupContent(47, "\n        ");

            BuildValueRow(builder, 48, NPassData.Settings.Strings.Deviation_Diametrical,
                pass => pass.DeviationAfterPassThis.ToString(NPassData.Setup.RoundToDigitsStringFormater));

            // The wear-offset row appears only when the setup selects wear and offset, and it
            // keeps its own sequence block either way.
            if (NPassData.Setup.IsWearAndOffsetSelected)
            {
                BuildValueRow(builder, 61, NPassData.Settings.Strings.WearOffset,
                    pass => pass.WearOffsetPassThis.ToString(NPassData.Setup.RoundToDigitsStringFormater));
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Renders one table row with a header cell and one value cell per finished pass.
        /// </summary>
        private void BuildValueRow(RenderTreeBuilder builder, int sequence, string header, Func<NPassPass, string> formatValue)
        {
            // The value cells come from every entry except the last, so there are as many value
            // columns as header columns. With four entries the cells show entries 0, 1 and 2 under
            // headers 1, 2 and 3.
            builder.OpenElement(sequence, "tr");
            builder.OpenElement(sequence + 2, "th");
            builder.AddAttribute(sequence + 3, "scope", "row");
            builder.AddAttribute(sequence + 4, "class", "px-4");
            builder.AddContent(sequence + 6, header);
            builder.CloseElement();
            foreach (var pass in NPassData.PassHistory.SkipLast(1))
            {
                builder.OpenElement(sequence + 7, "td");
                builder.AddAttribute(sequence + 8, "class", "text-end px-4");
                builder.AddContent(sequence + 10, formatValue(pass));
                builder.AddContent(sequence + 11, " ");
                builder.AddContent(sequence + 12, NPassData.Settings.Units.UnitString);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        #endregion
    }

    /// <summary>
    /// Numeric input field with a label, a unit description and a validation message.
    /// </summary>
    public class NPass_InputField : ComponentBase
    {
        /// <summary>
        /// Shared by all instances and used only to build the random element ids below.
        /// </summary>
        static Random random = new Random();
        [Inject] 
        IJSRuntime JS {  get; set; }
        #region Parameters
        [Parameter]
        public string Name { get; set; } = String.Empty;
        [Parameter]
        public bool IsAutoFocus { get; set; }
        [Parameter]
        public string CssClass { get; set; }
        [Parameter]
        public string CssClassInputGroup { get; set; }
        [Parameter]
        public string CssClassInputGroupText { get; set; }
        [Parameter]
        public string UnitDescription { get; set; }
        [Parameter]
        public double Value { get; set; }
        [Parameter]
        public bool IsReadOnly { get; set; }
        [Parameter]
        public string InvalidInputString { get; set; } = String.Empty;
        [Parameter]
        public EventCallback<double> OnValueChange { get; set; }
        /// <summary>
        /// Backing field for Alignment; the setter also works out the CSS classes for the label and
        /// the input group.
        /// </summary>
        private Alignment _Align;

        [Parameter]
        public Alignment Alignment
        {
            get
            {
                return _Align;
            }
            set
            {
                // Any value other than Start, Center or End clears both classes. Until Alignment
                // is set the strings stay null, and string concatenation in BuildFormContent
                // treats null as empty.
                switch (value)
                {
                    case Alignment.Start:
                        inputAlignmentClassString = "justify-self-start";
                        labelAlignmentClassString = "text-left";
                        break;
                    case Alignment.Center:
                        inputAlignmentClassString = "justify-self-center";
                        labelAlignmentClassString = "text-center";
                        break;
                    case Alignment.End:
                        inputAlignmentClassString = "justify-self-end";
                        labelAlignmentClassString = "text-right";
                        break;
                    default:
                        inputAlignmentClassString = string.Empty;
                        labelAlignmentClassString = string.Empty;
                        break;
                }

                _Align = value;
            }
        }

        private double _InputValue;
        [Parameter]
        public double InputValue
        {
            get
            {
                return _InputValue;
            }
            set
            {
                // The setter only stores the value; it raises no callback, so setting InputValue
                // from a parent never echoes back through OnValueChange.
                if (_InputValue != value)
                {

                    _InputValue = value;
                }
            }
        }
        [Parameter]
        public EventCallback<KeyValuePair<int, double>> OnValueChangeWithKeyValue { get; set; }
        /// <summary>
        /// -1 means no key. InputChanged then raises OnValueChange instead of
        /// OnValueChangeWithKeyValue.
        /// </summary>
        [Parameter]
        public int KeyValue { get; set; } = -1;
        [Parameter]
        public double Step { get; set; } = 0;
        /// <summary>
        /// Min, Max and Step are rendered only as HTML attributes on the input; the defaults are
        /// the extremes of double and a step of 0.
        /// </summary>
        [Parameter]
        public double Min { get; set; } = Double.MinValue;
        [Parameter]
        public double Max { get; set; } = Double.MaxValue;
        [Parameter]
        public bool IsMinMaxUsed { get; set; }
        [Parameter]
        public LengthUnitType UnitType { get; set; }
        [Parameter]
        public string ParseErrorMessage { get; set; }
        #endregion
        #region Fields
        /// <summary>
        /// Each instance draws two 30-letter lowercase ids. They link the label to the input, the
        /// input to the unit span through aria-describedby, and the JavaScript focus call to the
        /// input.
        /// </summary>
        private string idInput = RandomString(30);
        private string idUnit = RandomString(30);

        /// <summary>
        /// Enumerable.Repeat yields the alphabet length times, and each copy is mapped to one
        /// random letter from it.
        /// </summary>
        private static string RandomString(int length)
        {
            const string chars = "abcdefghijklmnopqrstuvwxyz";
            return new string(Enumerable.Repeat(chars, length)
            .Select(s => s[random.Next(s.Length)]).ToArray());
        }

        /// <summary>
        /// Created once in OnInitialized and passed to the EditForm. messageStore writes into it so
        /// that ValidationMessage can show InvalidInputString.
        /// </summary>
        private EditContext editContext;
        private ValidationMessageStore messageStore;
        #endregion
        #region Rendering

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<EditForm>(0);
            // The form gets an EditContext instead of a Model, so the same context and its message
            // store survive rerenders.
            builder.AddComponentParameter(1, "EditContext", editContext);
            builder.AddComponentParameter(2, "class", CssClass);
            // The lambda ignores the EditContext argument and returns BuildFormContent as the
            // form's child content.
            builder.AddAttribute(3, "ChildContent", (RenderFragment<EditContext>)(context => BuildFormContent));
            builder.CloseComponent();
        }

        private void BuildFormContent(RenderTreeBuilder builder)
        {
            builder.OpenComponent<DataAnnotationsValidator>(4);
            builder.CloseComponent();
            builder.AddMarkupContent(5, "\n        ");

            builder.OpenElement(6, "label");
            builder.AddAttribute(7, "for", idInput);
            builder.AddAttribute(8, "class", "col-form-label " + labelAlignmentClassString);
            builder.AddContent(10, Name);
            builder.CloseElement();
            builder.AddMarkupContent(11, "\n        ");

            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", CssClassInputGroup + " input-group has-validation " + inputAlignmentClassString);

            // Descendants that ask for a cascading string named ParsingErrorMessage receive the
            // caller's parse error text. If ParseErrorMessage is null, they get a built-in English
            // text.
            builder.OpenComponent<CascadingValue<string>>(15);
            builder.AddComponentParameter(16, "Name", "ParsingErrorMessage");
            builder.AddComponentParameter(17, "Value", ParseErrorMessage ?? "Please input a valid number");
            builder.AddComponentParameter(18, "ChildContent", (RenderFragment)BuildInputGroupContent);
            builder.CloseComponent();
            builder.AddMarkupContent(37, "\n            ");

            builder.OpenElement(38, "div");
            builder.AddAttribute(39, "class", "invalid-feedback");
            // Its For expression is the same one OnParametersSet passes to messageStore.Add. Both
            // resolve to the same field on this component, so the messages added there appear
            // here.
            builder.OpenComponent<ValidationMessage<double>>(41);
            builder.AddComponentParameter(42, "For", (Expression<Func<double>>)(() => _InputValue));
            builder.CloseComponent();
            builder.CloseElement();

            builder.CloseElement();
        }

        private void BuildInputGroupContent(RenderTreeBuilder builder)
        {
            builder.OpenComponent<InputDecimalNumber>(19);
            // Together with ValueChanged and ValueExpression this acts as a manual two-way
            // binding: the input shows _InputValue, and edits arrive in InputChanged.
            builder.AddComponentParameter(20, "Value", _InputValue);
            builder.AddComponentParameter(21, "class", "form-control");
            builder.AddComponentParameter(22, "ValueChanged", EventCallback.Factory.Create<double>(this, InputChanged));
            builder.AddComponentParameter(23, "ValueExpression", (Expression<Func<double>>)(() => _InputValue));
            builder.AddComponentParameter(24, "id", idInput);
            // Invariant culture keeps the decimal point as a dot in the HTML attributes whatever
            // the UI culture is.
            builder.AddComponentParameter(25, "min", Min.ToString(CultureInfo.InvariantCulture));
            builder.AddComponentParameter(26, "max", Max.ToString(CultureInfo.InvariantCulture));
            builder.AddComponentParameter(27, "step", Step.ToString(CultureInfo.InvariantCulture));
            builder.AddComponentParameter(28, "readonly", IsReadOnly);
            builder.AddComponentParameter(29, "aria-describedby", idUnit);
            builder.AddComponentParameter(30, "onClick", "this.select();");
            builder.CloseComponent();
            builder.AddMarkupContent(31, "\n                    ");

            builder.OpenElement(32, "span");
            // A read-only field also gets the disabledInputGroupText class on its unit text.
            builder.AddAttribute(33, "class", "input-group-text " + CssClassInputGroupText + " " + (IsReadOnly ? "disabledInputGroupText" : ""));
            builder.AddAttribute(34, "id", idUnit);
            builder.AddContent(36, UnitDescription);
            builder.CloseElement();
        }
        #endregion
        /// <summary>
        /// With IsAutoFocus set, the setFocus JavaScript function is called after every render, not
        /// only the first. The call is not awaited, so the render cycle does not wait for it.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
           if(IsAutoFocus)
            {
                _ = JS.InvokeVoidAsync("setFocus", idInput, true);
            }
            await base.OnAfterRenderAsync(firstRender);
        }

        /// <summary>
        /// Messages are rebuilt on every parameter update: the old ones are cleared and
        /// InvalidInputString is added only when it has visible text. An empty or whitespace string
        /// therefore clears the error.
        /// </summary>
        protected override void OnParametersSet()
        {
            base.OnParametersSet();

            messageStore?.Clear();


            if (!string.IsNullOrWhiteSpace(this.InvalidInputString))
            {
                messageStore?.Add(() => _InputValue, this.InvalidInputString);
            }

        }
        /// <summary>
        /// OnInitialized runs before the first OnParametersSet, so messageStore already exists when
        /// OnParametersSet first uses it.
        /// </summary>
        protected override void OnInitialized()
        {

            base.OnInitialized();

            if (this.editContext == null)
            {
                // The model is the input value at initialization. Validation messages are keyed by
                // the field expression, not by this model.
                editContext = new EditContext(this._InputValue);

                editContext.SetFieldCssClassProvider(new Eldatix.Mitedor.BrameNia.Blazor.Components.BootstrapFieldClassProvider());
                messageStore = new ValidationMessageStore(editContext);




            }
        }
        string inputAlignmentClassString;
        string labelAlignmentClassString;

        /// <summary>
        /// The new value is stored first, then exactly one callback fires. For example, with
        /// KeyValue 3 and input 2.5, OnValueChangeWithKeyValue receives the pair (3, 2.5); with
        /// KeyValue -1, OnValueChange receives 2.5. Neither call is awaited.
        /// </summary>
        private void InputChanged(double newValue)
        {
            InputValue = newValue;

            if (KeyValue != -1)
            {
                this.OnValueChangeWithKeyValue.InvokeAsync(new KeyValuePair<int, double>(KeyValue, newValue));
            }
            else
            {
                this.OnValueChange.InvokeAsync(newValue);
            }
        }
    }

}
