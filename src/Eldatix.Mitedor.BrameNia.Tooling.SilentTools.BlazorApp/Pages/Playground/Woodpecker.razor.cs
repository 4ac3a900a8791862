/*
 * Shows a toggle that starts or stops the woodpecker test of an injected machine test service, two
 * counters from that test, and a semicircular gauge of the current tool's load against the
 * configured high load limit. OnInitialized subscribes to observables from the machine test, the
 * current tool and the settings. Each subscription writes into a private field through SetValue
 * and is tied to CancelSubscriptionToken. BuildRenderTree renders only from those fields.
 * ToggleWoodpecker only issues start or stop, so the toggle's shown state changes when
 * IsWoodpeckerActive emits a value.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Graphs;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Input;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Configuration;
using Eldatix.Mitedor.BrameNia.ClientBackend.SilentTools;
using Eldatix.Mitedor.BrameNia.ClientBackend.SilentTools.MachineIntegration;
using System.Reactive.Linq;


namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground
{

    public class Woodpecker : SubscribingComponent
    {
        /// <summary>
        /// This attribute goes on every element and inline span so that the component's scoped CSS
        /// rules match them.
        /// </summary>
        private const string ScopeAttribute = "b-l0qdvirkwj";

        /// <summary>
        /// Set only once, during OnInitialized, when the current tool is a
        /// SilentToolsRepresentation in Ready state. While it is false the load gauge is left out.
        /// </summary>
        bool isToolConnected = false;
        bool isWoodpeckerActive = false;
        int setLoadLimitCounter = 0;
        int loadOverLimitCounter = 0;
        double load = 0;
        double loadLimit = 0;

        [Inject]
        public required SilentToolsMachineTest MachineTest { get; set; }
        [Inject]
        public required ICurrentToolService CurrentToolService { get; set; }
        [Inject]
        public required ISettingsManager SettingsManager { get; set; }


        // x100 to get value as %
        private double DisplayLoadLimit => loadLimit * 100;
        /// <summary>
        /// For example, a load of 0.42 becomes 42, and the gauge shows it as 42.0 with F1
        /// formatting on a scale up to 100.
        /// </summary>
        private double DisplayLoad => load * 100;

        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "h-100 w-100 d-grid woodpecker-container");
            __builder.AddAttribute(2, ScopeAttribute);
            __builder.OpenComponent<InputToggle>(3);
            __builder.AddComponentParameter(4, "CssClass", "my-3");
            // The toggle shows the state observed from the machine test, not the click itself.
            __builder.AddComponentParameter(5, "IsActive", isWoodpeckerActive);
            __builder.AddComponentParameter(6, "ColorOff", Color.sc_DarkGray_HEX);
            __builder.AddComponentParameter(7, "ColorOn", Color.YellowEldatix_HEX);
            __builder.AddComponentParameter(8, "TextStart", "Woodpecker test");
            __builder.AddComponentParameter(9, "OnClick", EventCallback.Factory.Create(this, ToggleWoodpecker));
            __builder.CloseComponent();
            __builder.AddMarkupContent(10, "\n    ");
            __builder.OpenElement(11, "div");
            __builder.AddAttribute(12, "class", "d-grid woodpecker-output");
            __builder.AddAttribute(13, ScopeAttribute);
            __builder.AddMarkupContent(14, $"<span class=\"text-muted text-center\" {ScopeAttribute}>Set load limit count</span>\n        ");
            __builder.AddMarkupContent(15, $"<span class=\"text-muted text-center\" {ScopeAttribute}>Load over limit count</span>\n        ");
            __builder.AddMarkupContent(16, $"<span class=\"text-muted text-center\" {ScopeAttribute}>Load</span>\n        ");

            __builder.OpenElement(17, "div");
            __builder.AddAttribute(18, "class", "d-grid place-items-center");
            __builder.AddAttribute(19, ScopeAttribute);
            __builder.OpenElement(20, "h1");
            __builder.AddAttribute(21, "class", "font-weight-100 text-center");
            __builder.AddAttribute(22, ScopeAttribute);
            __builder.AddContent(23, setLoadLimitCounter);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(24, "\n        ");

            __builder.OpenElement(25, "div");
            __builder.AddAttribute(26, "class", "d-grid place-items-center");
            __builder.AddAttribute(27, ScopeAttribute);
            __builder.OpenElement(28, "h1");
            __builder.AddAttribute(29, "class", "font-weight-100 text-center");
            __builder.AddAttribute(30, ScopeAttribute);
            __builder.AddContent(31, loadOverLimitCounter);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(32, "\n        ");

            __builder.OpenElement(33, "div");
            __builder.AddAttribute(34, "class", "h-100 w-100 circularGraphContainer d-grid");
            __builder.AddAttribute(35, ScopeAttribute);
            // The gauge is built only for a tool that was ready at initialization. Otherwise the
            // container div stays empty.
            if (isToolConnected)
            {
                __builder.OpenComponent<GraphSemiCircular>(36);
                __builder.AddComponentParameter(37, "ValueFormat", "F1");
                __builder.AddComponentParameter(38, "IsMarkerActive", true);
                __builder.AddComponentParameter(39, "MarkerValue", DisplayLoadLimit);
                __builder.AddComponentParameter(40, "MaxValue", 100d);
                __builder.AddComponentParameter(41, "IsMaxValueLegendShown", false);
                __builder.AddComponentParameter(42, "MarkerDescription", (string)R["LiveView_Limit"]);
                __builder.AddComponentParameter(43, "Color", "var(--sc-fukishia)");
                __builder.AddComponentParameter(44, "Unit", "%");
                __builder.AddComponentParameter(45, "Value", DisplayLoad);
                __builder.CloseComponent();
            }
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }

        /// <summary>
        /// A click while active stops the test. Otherwise the test starts only when the current
        /// tool is a SilentToolsRepresentation, and the click does nothing for a null tool or any
        /// other type.
        /// </summary>
        private void ToggleWoodpecker()
        {
            if (isWoodpeckerActive)
            {
                MachineTest.StopWoodpecker();
            }
            else
            {
                if (CurrentToolService.CurrentTool != null)
                {
                    if (CurrentToolService.CurrentTool is SilentToolsRepresentation currentTool)
                    {
                        MachineTest.StartWoodpecker(currentTool);
                    }
                }
            }
        }

        protected override void OnInitialized()
        {
            base.OnInitialized();

            // Each value these observables emit is written through SetValue into the field that
            // BuildRenderTree reads.
            this.MachineTest.IsWoodpeckerActive.Subscribe(x => this.SetValue(ref this.isWoodpeckerActive, x), this.CancelSubscriptionToken);
            this.MachineTest.SetLoadLimitCounter.Subscribe(x => this.SetValue(ref this.setLoadLimitCounter, x), this.CancelSubscriptionToken);
            this.MachineTest.LoadOverLimitCounter.Subscribe(x => this.SetValue(ref this.loadOverLimitCounter, x), this.CancelSubscriptionToken);

            if (CurrentToolService.CurrentTool != null)
            {
                if (CurrentToolService.CurrentTool is SilentToolsRepresentation currentTool)
                {
                    // Load is subscribed only if the tool is Ready at this moment. A tool that
                    // becomes ready later is not picked up unless the component initializes again.
                    if (currentTool.State == ToolRepresentationState.Ready)
                    {
                        currentTool.StreamingData.Load.Subscribe(x => this.SetValue(ref this.load, x), this.CancelSubscriptionToken);
                        isToolConnected = true;
                    }
                }
            }

            ToolsMachineSettings machineSettings = SettingsManager.GetSettings<ToolsMachineSettings>();
            // StartWith first emits the current LoadLimitHigh so the marker gets a value right
            // away, then follows later changes from LoadLimitHighSource. For example, a
            // LoadLimitHigh of 0.8 puts the marker at 80.
            machineSettings.LoadLimitHighSource.StartWith([machineSettings.LoadLimitHigh]).Subscribe(x => this.SetValue(ref this.loadLimit, x), this.CancelSubscriptionToken);
        }
    }
}
