/*
 * Lets the user view and edit the current tool's target angle beside a level graph of the measured
 * angle. When the tool is ready, the component subscribes to the tool's Angle, AngleValid and
 * TargetAngle streams and seeds its fields from their current outputs. It resubscribes whenever
 * the current tool changes. An edited target is normalized into ±180° before it is saved to the
 * tool. A toggle stored in UserPreferences switches between an offset graph and an absolute graph.
 * The tool check level is activated at initialization and deactivated in Dispose.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Graphs;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Input;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.ClientBackend.Processing;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Data;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared.Input;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.ToolStatusCheck;
using Eldatix.Mitedor.Common;
using Eldatix.Mitedor.Common.Logging;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.ToolSetup;

public class ToolSetupGraph : SubscribingComponent
{
	/// <summary>
	/// This attribute is added to every element so that scoped styles match them. The literal
	/// markup for the degree sign repeats the same attribute, so both must change together.
	/// </summary>
	private const string CssScope = "b-wymgqt7nm9";

	private double Angle { get; set; }
	private bool IsToolAngleValid { get; set; }
	/// <summary>
	/// Written by user input, by the tool's TargetAngle stream and by the snapshot taken when
	/// subscribing; whichever comes last wins.
	/// </summary>
	private double TargetAngle;

	private string FormatString => GetTargetAngleFormat();

	[Inject]
	private ToolCheckModule? ToolCheck { get; set; }
	[Inject]
	private ICurrentToolService CurrentToolService { get; set; }

	[Inject]
	private ISettingsManager settingsManager { get; set; }

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenElement(0, "div");
		builder.AddAttribute(1, "class", "toolSetupGrid");
		builder.AddAttribute(2, CssScope);
		builder.OpenElement(3, "div");
		builder.AddAttribute(4, "class", "containerTargetAngle grs-1 gre-2 gcs-1 gce-2");
		builder.AddAttribute(5, CssScope);
		builder.OpenElement(6, "div");
		builder.AddAttribute(7, "class", "input-group pe-4");
		builder.AddAttribute(8, CssScope);
		builder.OpenElement(9, "span");
		builder.AddAttribute(10, "class", "input-group-text");
		builder.AddAttribute(11, CssScope);
		builder.AddContent(12, (string)R["Target_Angle"]);
		builder.CloseElement();
		builder.AddMarkupContent(13, "\n                    ");
		builder.OpenComponent<CascadingValue<string>>(14);
		builder.AddComponentParameter(15, "Name", "ParsingErrorMessage");
		builder.AddComponentParameter(16, "Value", (string)R["InputValidation_InvalidNumber"]);
		builder.AddComponentParameter(17, "IsFixed", true);
		builder.AddAttribute(18, "ChildContent", (RenderFragment)(input =>
		{
			input.OpenComponent<InputDecimalNumberComponent>(19);
			input.AddComponentParameter(20, "Value", TargetAngle);
			input.AddComponentParameter(21, "ValueChanged", EventCallback.Factory.Create<double>(this, TargetAngleChangedAsync));
			// The format is recomputed on every render from the current TargetAngle.
			input.AddComponentParameter(22, "Format", FormatString);
			input.CloseComponent();
		}));
		builder.CloseComponent();
		builder.AddMarkupContent(23, "\n                    ");
		builder.AddMarkupContent(24, "<span class=\"input-group-text\" b-wymgqt7nm9>°</span>");
		builder.CloseElement();
		builder.CloseElement();

		// While the angle is invalid, an overlay with a warning sits in the same grid cell as the
		// graph (gcs-2 gce-3) and covers it.
		if (!IsToolAngleValid)
		{
			builder.OpenElement(25, "div");
			builder.AddAttribute(26, "class", "rounded-max border border-4 border-dark grs-1 gre-2 gcs-2 gce-3 bg-opacity-75 bg-dark h-100 w-100 d-grid z-3");
			builder.AddAttribute(27, CssScope);
			builder.OpenElement(28, "div");
			builder.AddAttribute(29, "class", "bg-opacity-100 rounded-max px-3 py-2 justify-self-center text-dark bg-warning align-self-center z-3");
			builder.AddAttribute(30, CssScope);
			builder.AddContent(31, (string)R["ToolSetup_AngleInvalid"]);
			builder.CloseElement();
			builder.CloseElement();
		}

		// The offset graph gets the difference and a target of 0. For example, an angle of 12.5
		// with a target of 10 is drawn as 2.5 against 0. The relative graph gets both raw values.
		if (settingsManager.GetSettings<UserPreferences>().IsLegacyToolSetupGraphSelected)
		{
			builder.OpenComponent<GraphLevel>(32);
			builder.AddComponentParameter(33, "Angle", Angle - TargetAngle);
			builder.AddComponentParameter(34, "TargetAngle", 0d);
			builder.AddComponentParameter(35, "CssClass", "grs-1 gre-2 gcs-2 gce-3 ");
			builder.CloseComponent();
		}
		else
		{
			builder.OpenComponent<GraphLevelRelative>(36);
			builder.AddComponentParameter(37, "Angle", Angle);
			builder.AddComponentParameter(38, "TargetAngle", TargetAngle);
			builder.AddComponentParameter(39, "CssClass", "grs-1 gre-2 gcs-2 gce-3 ");
			builder.CloseComponent();
		}

		builder.OpenElement(40, "div");
		builder.AddAttribute(41, "class", "containerOffsetAngle text-center grs-2 gre-3 gcs-2 gce-3 pt-3");
		builder.AddAttribute(42, CssScope);
		builder.AddContent(43, (string)(!settingsManager.GetSettings<UserPreferences>().IsLegacyToolSetupGraphSelected ? R["ToolSetup_AbsoluteAngle"] : R["ToolSetup_OffsetAngle.Text"]));
		builder.CloseElement();
		builder.CloseElement();
		builder.AddMarkupContent(44, "\n");

		builder.OpenElement(45, "div");
		builder.AddAttribute(46, "class", "buttonChangeGraphMode");
		builder.AddAttribute(47, CssScope);
		builder.OpenComponent<InputToggle>(48);
		// The toggle is on when the absolute graph is selected, that is, when the legacy option is
		// not selected.
		builder.AddComponentParameter(49, "IsActive", !settingsManager.GetSettings<UserPreferences>().IsLegacyToolSetupGraphSelected);
		builder.AddComponentParameter(50, "ColorOff", Color.sc_DarkGray_HEX);
		builder.AddComponentParameter(51, "ColorOn", Color.sc_LightGray_HEX);
		builder.AddComponentParameter(52, "TextStart", (string)R["ToolSetup_OffsetMode"]);
		builder.AddComponentParameter(53, "TextEnd", (string)R["ToolSetup_AbsoluteMode"]);
		builder.AddComponentParameter(54, "OnClick", EventCallback.Factory.Create(this, ToggleIsOrgLegacySelected));
		builder.CloseComponent();
		builder.CloseElement();
	}

	/// <summary>
	/// Handles the change in target angle and updates the tool accordingly.
	/// </summary>
	private async Task TargetAngleChangedAsync(double angle)
	{
		// A value outside ±180 is shifted by the nearest whole number of turns. For example, 190
		// gives 190/360 ≈ 0.53, which rounds to 1, so the result is -170. For -200 the quotient
		// rounds to -1, giving 160. For 540 the quotient is 1.5, which Math.Round's default
		// to-even rounding turns into 2, giving -180. Exactly ±180 is left as it is.
		if (angle < -180 || angle > 180)
		{
			int toolCycles = (int)Math.Round(angle / 360);
			angle = Math.Round(angle - (toolCycles * 360), 4);
		}

		TargetAngle = angle;

		// The value is saved only for tools that are level sources; for any other tool, only the
		// local field changes.
		if (CurrentToolService.CurrentTool is IToolLevelSource tool)
		{
			await tool.SaveTargetAngleAsync(TargetAngle);
		}
	}

	protected override void OnInitialized()
	{
		base.OnInitialized();

		// If the tool is not ready at this point, subscribing waits for OnToolChanged.
		if (CurrentToolService.CurrentTool?.State == ToolRepresentationState.Ready)
			SubscribeData();

		// The returned task is not awaited, so initialization does not wait for the tool check to
		// activate.
		ToolCheck?.ActivateToolCheckLevelAsync();
		CurrentToolService.CurrentToolChanged += OnToolChanged;
	}

	/// <summary>
	/// Format is depending on TargetAngle value if it ends with a 0 that means that the target angle is a full number else it has a decimal point.
	/// </summary>
	private string GetTargetAngleFormat()
	{
		// "F1" shows whether the first decimal is zero. For example, 12.0 formats as "12.0", so
		// "F0" is used and it displays as 12. 12.5 keeps "F1". A value such as 12.04 also rounds
		// to "12.0" and displays as 12.
		string angleFormat = TargetAngle.ToString("F1");
		if (!angleFormat.EndsWith('0'))
		{
			return "F1"; // Only one decimal
		}
		else
		{
			return "F0"; // No decimal places if TargetAngle is an integer
		}
	}

	private void OnToolChanged(object sender, ValueChangedEventArgs<IToolRepresentation> eventArgs)
	{
		// Existing subscriptions are dropped before subscribing again, so handlers for the
		// previous tool stop updating the fields.
		UnsubscribeData();
		if (CurrentToolService.CurrentTool?.State == ToolRepresentationState.Ready)
			SubscribeData();

		InvokeAsyncWithCulture(StateHasChanged);
	}

	private void SubscribeData()
	{
		// Callers check State; this method additionally requires ToolState to be Ready.
		if (CurrentToolService.CurrentTool?.ToolState != ToolState.Ready)
			return;

		if (Log.CheckLogLevel(LogLevel.Debug))
			Log.Write(LogLevel.Debug, "Subscribing data on tool setup.");

		if (CurrentToolService.CurrentTool is IToolLevelSource toolLevel)
		{
			// All three subscriptions are bound to CancelSubscriptionToken. The Output snapshots
			// taken afterwards let the next render show current values without waiting for a new
			// emission.
			toolLevel.Angle.Subscribe(ToolAngle_OnNext, CancelSubscriptionToken);
			toolLevel.AngleValid.Subscribe(ToolAngleValid_OnNext, CancelSubscriptionToken);
			toolLevel.TargetAngle.Subscribe(TargetAngle_OnNext, CancelSubscriptionToken);

			Angle = toolLevel.Angle.Output;
			IsToolAngleValid = toolLevel.AngleValid.Output;
			TargetAngle = toolLevel.TargetAngle.Output;
		}
	}

	private void ToolAngle_OnNext(double angle)
	{
		// Readings that arrive while the angle is invalid are dropped, so the graph keeps its last
		// valid angle beneath the overlay.
		if (!IsToolAngleValid)
			return;

		Angle = angle;
		InvokeAsyncWithCulture(StateHasChanged);
	}

	private void ToolAngleValid_OnNext(bool angleValid)
	{
		// A repeated validity value does not trigger a re-render.
		if (IsToolAngleValid == angleValid)
			return;

		IsToolAngleValid = angleValid;

		InvokeAsyncWithCulture(StateHasChanged);
	}

	private void TargetAngle_OnNext(double angle)
	{
		TargetAngle = angle;
		InvokeAsyncWithCulture(StateHasChanged);
	}

	private void ToggleIsOrgLegacySelected()
	{
		// The preference is flipped and saved. The render that follows the click callback reads
		// the new value for the graph, the label and the toggle.
		UserPreferences userPreferences = settingsManager.GetSettings<UserPreferences>();
		userPreferences.IsLegacyToolSetupGraphSelected = !userPreferences.IsLegacyToolSetupGraphSelected;
		settingsManager.SaveSettings(userPreferences);
	}

	public override void Dispose()
	{
		// The event is detached and the tool check is deactivated before the base class disposes.
		CurrentToolService.CurrentToolChanged -= OnToolChanged;
		ToolCheck?.DeactivateToolCheckLevelAsync();

		base.Dispose();
	}
}
