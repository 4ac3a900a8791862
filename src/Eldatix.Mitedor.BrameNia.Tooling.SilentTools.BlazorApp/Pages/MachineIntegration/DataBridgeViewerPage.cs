/*
 * A page at /bridgeviewerpage that hosts a DataBridgeViewer inside a card and connects it to the
 * machine manager's data bridge. After the first render, once the reference capture has set the
 * viewer, it finds the IMachineManagerCpc1 among the external services. It then reads the
 * manager's private _dataBridge field by reflection and subscribes the viewer's handlers to the
 * bridge's received and written events. Dispose removes the same two handlers.
 */
using System.Linq;
using System.Reflection;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Abstractions;
using Eldatix.Mitedor.BrameNia.ClientBackend.MachineIntegration;
using Eldatix.Mitedor.BrameNia.ClientBackend.Notifications;
using Eldatix.Mitedor.BrameNia.Machine;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.MachineIntegration
{
    [Layout(typeof(CleanLayout))]
    [Route("/bridgeviewerpage")]
    public class DataBridgeViewerPage : SubscribingComponent
    {
        [Inject]
        public required IExternalConnectivity ExternalConnectivity { get; set; }

        private int receivedData;

        private bool IsMockDataBridgeEnabled
        {
            // Evaluates to false when no manager is registered, because the null-conditional then
            // yields null.
            get => MachineManagerCpc1?.MockDataBridge != null;
        }

        /// <summary>
        /// Evaluated on every access: it scans the services and returns the first match, or null
        /// when there is none.
        /// </summary>
        private IMachineManagerCpc1? MachineManagerCpc1 => ExternalConnectivity.ExternalServices.OfType<IMachineManagerCpc1>().FirstOrDefault();

        private DataBridgeViewer bridgeViewer;
        private IDataBridge bridge;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "card shadow placer-mi-mockbridge");
            builder.AddMarkupContent(2, "<h4 class=\"card-header text-uppercase\">DataBridge</h4>\r\n    ");
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "card-body ");
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "row my-3 bg-dark");
            builder.OpenComponent<DataBridgeViewer>(7);
            // Assigns bridgeViewer while rendering, so the field is only usable from OnAfterRender
            // onward.
            builder.AddComponentReferenceCapture(8, value => bridgeViewer = (DataBridgeViewer)value);
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        protected override void OnAfterRender(bool firstRender)
        {
            base.OnAfterRender(firstRender);
            // Subscribing only on the first render keeps later renders from adding the same
            // handlers again.
            if (firstRender)
            {
                // The private field is looked up on the concrete MachineManagerCpc1 type, so other
                // implementations of the interface are skipped.
                if (MachineManagerCpc1 is MachineManagerCpc1 mmc)
                {
                    // If the field does not exist, GetField returns null and the null-conditional
                    // leaves bridge null, so no subscription takes place.
                    bridge = (IDataBridge)typeof(MachineManagerCpc1).GetField("_dataBridge", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(mmc);

                    if (bridge != null && bridgeViewer != null)
                    {
                        bridge.BridgeDataReceived += bridgeViewer.DataReceived;
                        bridge.BridgeDataWritten += bridgeViewer.DataSent;
                    }
                }
            }
        }

        [Inject]
        public required INotificationService NS { get; set; }

        [Inject(Key = "Scoped")]
        public required INotificationService scopedNS { get; set; }

        protected override void OnInitialized()
        {
            base.OnInitialized();
        }

        protected override void OnParametersSet()
        {
            base.OnParametersSet();
        }

        public override void Dispose()
        {
            // Detaches the viewer's handlers so the bridge no longer calls into it. The null check
            // skips this when subscription never happened.
            if (bridge != null && bridgeViewer != null)
            {
                bridge.BridgeDataReceived -= bridgeViewer.DataReceived;
                bridge.BridgeDataWritten -= bridgeViewer.DataSent;
            }
            base.Dispose();
        }

        /// <summary>
        /// Uses the unkeyed service, not the keyed scoped one, and passes the priority both as the
        /// priority and as an extra argument.
        /// </summary>
        private void Notify(NotificationPriority priority) =>
        NS.Notify(this, "title", "message with priority {0}", null, priority, priority);
    }
}
