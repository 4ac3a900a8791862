/*
 * Collects machining values that a machine sends as acknowledged actions, keeps them in public
 * fields, and uses them to tag recordings and to drive a digital twin of the part and its
 * operations. The constructor takes the first IMachineManagerCpc1 from the external services,
 * builds a DigitalTwinModule on it and registers action metadata, but no action is handled until
 * SubscribeRenvivanActions wires each action stream to a handler. Most value actions go through
 * OnMiscellaneousActions, which divides the integer values by 1000 and stores them. Those fields
 * are read later by StopRecordingAsync and by the new-part and new-operation actions, so the IDs,
 * sizes, material and offsets must arrive before those actions.
 */
using Eldatix.Mitedor.BrameNia.ClientBackend.DigitalTwin;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Abstractions;
using Eldatix.Mitedor.BrameNia.ClientBackend.MachineIntegration;
using Eldatix.Mitedor.BrameNia.ClientBackend.Recording;
using Eldatix.Mitedor.BrameNia.ClientBackend.SilentTools.MachineIntegration;
using Eldatix.Mitedor.BrameNia.Machine.MazakApiAdapter;
using Eldatix.Mitedor.Common.Logging;
using Eldatix.Mitedor.BrameNia.Tooling.DataModel;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.Renvivan
{
    public class RenvivanService 
    {
        /// <summary>
        /// Passed to the deflection compensation and calibration handlers, so both work on this one
        /// instance for the life of the service.
        /// </summary>
        readonly RenvivanPlayground renvivanPlayground = new RenvivanPlayground();
        readonly IExternalConnectivity externalConnectivity;     
        readonly IMachineManagerCpc1 machineManager;
        readonly ICurrentToolService currentToolService;
        readonly IDataModelRecorderService recorderService;
        readonly DigitalTwinModule digitalTwin;

        /// <summary>
        /// Each offset holds the machine's integer value divided by 1000. Tool and work piece
        /// offsets are paired as (W, U) tuples when an operation is created.
        /// </summary>
        public double toolOffsetU = 0, toolOffsetW = 0, workPieceOffsetU = 0, workPieceOffsetW = 0;
        public double workPartDiameter = 0, workPartLength = 0;
        public string ComponentID;
        public string OperationID;
        /// <summary>
        /// Stays null until a SelectMetadataPreset action arrives; nothing else in this class reads
        /// it.
        /// </summary>
        public int? PresetID;
        public int PartNumber;
        public int insertNo;
        public int materialNo;
        /// <summary>
        /// Position and diameter of one probing point, both already divided by 1000. They can
        /// arrive in either order; the two flags record which halves of the current pair are
        /// present.
        /// </summary>
        public double probingPosition = 0, probingDiameter = 0;
        public bool IsPositionRecieved = false, IsDiameterRecieved = false;

        public RenvivanService(IExternalConnectivity externalConnectivity, ICurrentToolService currentToolService, IDataModelRecorderService recorderService)
        {
            this.externalConnectivity = externalConnectivity; 
            this.currentToolService = currentToolService;
            this.recorderService = recorderService;
            // First() throws InvalidOperationException when no IMachineManagerCpc1 is among the
            // external services, so construction requires one.
            this.machineManager = externalConnectivity.ExternalServices.OfType<IMachineManagerCpc1>().First();                   
            // The twin shares the same machine manager, tool service and recorder as this service.
            digitalTwin = new DigitalTwinModule(machineManager, currentToolService, recorderService);

            // Metadata is registered here, before any subscription, so the actions are known once
            // handlers are attached.
            AddRenvivanActions();
            RenvivanActions.IsComTestEnabled = true;
        }

        /// <summary>
        /// The subscriptions are not stored or disposed, so they last as long as the action streams
        /// do. Calling this twice attaches every handler twice and each action is then handled
        /// twice.
        /// </summary>
        public void SubscribeRenvivanActions()
        {
            var startstoprecordingSubscription = machineManager
            .ActionReceived(RenvivanActions.StartStopRecording, ActionClass.Acknowledged)
            .Subscribe(HandleStartStopRecording);

            var ComponentIdSubscription = machineManager
                .ActionReceived(RenvivanActions.ComponentIDActionType, ActionClass.Acknowledged)
                .Subscribe(OnComponentIDReceived);

            var OperationIdSubscription = machineManager
                .ActionReceived(RenvivanActions.OperationIDActionType, ActionClass.Acknowledged)
                .Subscribe(OnOperationIDReceived);

            var PresetIDSubscription = machineManager
                .ActionReceived(RenvivanActions.SelectMetadataPreset, ActionClass.Acknowledged)
                .Subscribe(r => PresetID = r.ActionValue);

            var ComTestSubscription = machineManager
                .ActionReceived(RenvivanActions.ComTestFromMachine, ActionClass.Acknowledged)
                .Subscribe(r => RenvivanActions.Comtest(r, machineManager));

            // CurrentTool is read when each probe action arrives, not when the subscription is
            // made, so a tool change in between is picked up.
            var ProbeSubscription = machineManager
                .ActionReceived(RenvivanActions.StartProbeV3ActionType, ActionClass.Acknowledged)
                .Subscribe(r => RenvivanActions.ProbeAsyncV3(r.Deferral, machineManager, currentToolService.CurrentTool.ConnectedTool));

            var startstopOperationSubscription = machineManager
            .ActionReceived(RenvivanActions.StartStopOperation, ActionClass.Acknowledged)
            .Subscribe(r => RenvivanActions.OnStartStopOperation(r, digitalTwin));

            var startstopDigitalActionSubscription = machineManager
                .ActionReceived(RenvivanActions.StartStopDigitalTwin, ActionClass.Acknowledged)
                .Subscribe(r => RenvivanActions.OnStartStopDigitalTwin(r, digitalTwin));

            var Deflectioncompensation = machineManager
                .ActionReceived(RenvivanActions.StartStopDeflectionCompensation, ActionClass.Acknowledged)
                .Subscribe(r => RenvivanActions.DeflectionCompensation(r, currentToolService.CurrentTool.ConnectedTool, renvivanPlayground));

            // Each action type in the list gets its own subscription, and all of them share
            // OnMiscellaneousActions with this service's twin.
            foreach (var request in RenvivanActions.MiscellaneousActionsList)
            {
                machineManager
               .ActionReceived(request, ActionClass.Acknowledged)
               .Subscribe(r => OnMiscellaneousActions(r, digitalTwin));
            }

            // The validator is set before the calibration subscription below, so values it rejects
            // should not reach the calibration handler.
            machineManager.SetActionValueValidator(RenvivanActions.DeflectionCalibrationActionType, ActionClass.Acknowledged,
               RenvivanActions.DeflectionCalibrationValidator);

            var deflectionCalibrationSubscription = machineManager
              .ActionReceived(RenvivanActions.DeflectionCalibrationActionType, ActionClass.Acknowledged)
              .Subscribe(r => RenvivanActions.DeflectionCalibration(r, machineManager, currentToolService.CurrentTool.ConnectedTool, renvivanPlayground));
        }        

        private void OnComponentIDReceived(MachineRequest r)
        {
            ComponentID = r.ActionValue.ToString();
        }

        private void OnOperationIDReceived(MachineRequest r)
        {
            OperationID = r.ActionValue.ToString();
        }

        /// <summary>
        /// The action value selects the step: greater than zero starts a recording, zero or a
        /// negative value stops it.
        /// </summary>
        private async void HandleStartStopRecording(MachineRequest r)
        {
            var req = r.ActionValue;
            if (Log.CheckLogLevel(LogLevel.Debug))
            {
                Log.Write(LogLevel.Debug, "Start/stop recording action received: {0}", req);
            }

            if (req > 0)
            {
                await StartRecordingAsync();
            }
            else
            {
                await StopRecordingAsync();
            }
        }

        public Task StartRecordingAsync()
        {
            return recorderService.StartRecordingAsync(currentToolService.CurrentTool, BrameNiaDataModelPurposeIds.MachiningProcessRecordingGuid);
        }
            
        /// <summary>
        /// The Renvivan fields are written into the process metadata before the recorder is
        /// stopped, so they end up in the returned data model.
        /// </summary>
        async Task<BrameNiaDataModel> StopRecordingAsync()
        {
            Tooling.DataModel.ProcessMetadata Process = recorderService.GetProcessMetadata();
            AddRenvivanDataToRecording(Process);
            return await recorderService.StopRecordingAsync(null);
        }

        /// <summary>
        /// With no process metadata nothing is added. Values are written as they stand at stop
        /// time, so fields never received keep their defaults (null strings, zeros).
        /// </summary>
        void AddRenvivanDataToRecording(Tooling.DataModel.ProcessMetadata process) {
            if (process == null) {
                return;
            }
            process.CustomFields.Add("ComponentID", ComponentID);
            process.CustomFields.Add("OperationID", OperationID);
            process.CustomFields.Add("PartNumber", PartNumber.ToString());
            // Invariant culture keeps the decimal separator a dot, for example 12.5 and not 12,5,
            // whatever the host locale.
            process.CustomFields.Add("insertNo", insertNo.ToString(CultureInfo.InvariantCulture));
            process.CustomFields.Add("workPartDiameter", workPartDiameter.ToString(CultureInfo.InvariantCulture));
            process.CustomFields.Add("workPartLength", workPartLength.ToString(CultureInfo.InvariantCulture));
            process.CustomFields.Add("materialNo", materialNo.ToString(CultureInfo.InvariantCulture));
            process.CustomFields.Add("toolOffsetU", toolOffsetU.ToString(CultureInfo.InvariantCulture));
            process.CustomFields.Add("toolOffsetW", toolOffsetW.ToString(CultureInfo.InvariantCulture));
            process.CustomFields.Add("workPieceOffsetU", workPieceOffsetU.ToString(CultureInfo.InvariantCulture));
            process.CustomFields.Add("workPieceOffsetW", workPieceOffsetW.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Stores the incoming value in the field that matches the action type and, for some types,
        /// updates the twin. With a null digitalTwinModule the twin steps are skipped, and the
        /// new-part action returns early.
        /// </summary>
        public void OnMiscellaneousActions(MachineRequest request, DigitalTwinModule digitalTwinModule = null)
  
        {
            var actionType = request.ActionType;
            var request1 = request.ActionValue;
            switch (actionType)
            {
                case RenvivanActions.ToolOffsetWActionType:
                    // The integer value is scaled down by 1000, for example 12500 becomes 12.5.
                    toolOffsetW = (double)request1 / 1000;
                    if (Log.CheckLogLevel(LogLevel.Debug))
                    {
                        Log.Write(LogLevel.Debug, "Tool Offset W received");
                    }
                    break;
                // The ToolOffsetU metadata describes the value in μm, so after the division
                // toolOffsetU is in millimetres.
                case RenvivanActions.ToolOffsetUActionType:
                    toolOffsetU = (double)request1 / 1000;
                    if(digitalTwinModule?.componentTwin != null)
                    {
                        int count = digitalTwinModule.componentTwin.machineOperations.Count;
                        if (count > 0)
                        {
                            // Item1 is W, since tuples are built as (W, U); W is kept and only the
                            // U part of the last operation is replaced.
                            double W = digitalTwinModule.componentTwin.machineOperations[count - 1].ToolOffset.Item1;
                            digitalTwinModule.componentTwin.machineOperations[count - 1].ToolOffset = new Tuple<double, double>(W, toolOffsetU);
                        }
                    }                
                    if (Log.CheckLogLevel(LogLevel.Debug))
                    {
                        Log.Write(LogLevel.Debug, "Tool Offset U received, toolOffsetU: {0}", toolOffsetU);
                    }
                    break;
                case RenvivanActions.WPOffsetUActionType:
                    workPieceOffsetU = (double)request1 / 1000;
                    if (Log.CheckLogLevel(LogLevel.Debug))
                    {
                        Log.Write(LogLevel.Debug, "Work Piece Offset U received, {0}", workPieceOffsetU);
                    }
                    break;
                case RenvivanActions.WPOffsetWActionType:
                    workPieceOffsetW = (double)request1 / 1000;
                    if (Log.CheckLogLevel(LogLevel.Debug))
                    {
                        Log.Write(LogLevel.Debug, "Work Piece Offset W received");
                    }
                    break;
                case RenvivanActions.ComponentDiaActionType:
                    workPartDiameter = (double)request1 / 1000;
                    if (Log.CheckLogLevel(LogLevel.Debug))
                    {
                        Log.Write(LogLevel.Debug, "Component innner diameter received");
                    }
                    break;
                case RenvivanActions.ComponentLengthActionType:
                    workPartLength = (double)request1 / 1000;
                    if (Log.CheckLogLevel(LogLevel.Debug))
                    {
                        Log.Write(LogLevel.Debug, "Component Length received");
                    }
                    break;
                case RenvivanActions.OperationIDActionType:
                    OperationID = request1.ToString();
                    if (Log.CheckLogLevel(LogLevel.Debug))
                    {
                        Log.Write(LogLevel.Debug, "Operation ID received");
                    }
                    break;
                case RenvivanActions.ComponentIDActionType:
                    ComponentID = request1.ToString();
                    if (Log.CheckLogLevel(LogLevel.Debug))
                    {
                        Log.Write(LogLevel.Debug, "Component ID received");
                    }
                    break;
                case RenvivanActions.InsertTypeActionType:
                    insertNo = request1;
                    if (Log.CheckLogLevel(LogLevel.Debug))
                    {
                        Log.Write(LogLevel.Debug, "Insert ID received");
                    }
                    break;
                case RenvivanActions.MaterialTypeActionType:
                    materialNo = request1;
                    if (Log.CheckLogLevel(LogLevel.Debug))
                    {
                        Log.Write(LogLevel.Debug, "Material ID received");
                    }
                    break;
                case RenvivanActions.SendTwinDiameterActionType:
                    if (Log.CheckLogLevel(LogLevel.Debug))
                    {
                        Log.Write(LogLevel.Debug, "Twin Dia Request received");
                    }
                    // The value is copied into a local before Task.Run so the background call gets
                    // this request's position. The reply is built and sent off the handler's
                    // thread, and the handler returns at once.
                    var position = request1;
                    Task.Run(() => SendTwinDiameter(position, digitalTwinModule));
                    break;
                case RenvivanActions.PartNoActionType:
                    PartNumber = request1;
                    if (Log.CheckLogLevel(LogLevel.Debug))
                    {
                        Log.Write(LogLevel.Debug, "Component ID received");
                    }
                    break;
                // A new part is created when no part exists yet, or when ComponentID or PartNumber
                // differ from the current part. Example: part "A"/"3" exists, then PartNumber 4
                // arrives, so a new part "A"/"4" is built; the same ID and number again creates
                // nothing.
                case RenvivanActions.NewPartActionType:
                    if (digitalTwinModule == null)
                    {
                        return;
                    }
                    if (digitalTwinModule.componentTwin == null)
                    {
                        var material = digitalTwinModule.LoadMaterial(materialNo);
                        // Example: workPartLength 250 gives length 0.25; the raw workPartLength is
                        // passed next to it.
                        var length = workPartLength / 1000;
                        digitalTwinModule.NewPart(ComponentID, PartNumber.ToString(), material, workPartDiameter, workPartLength, length);

                    }
                    else if (digitalTwinModule.componentTwin.ComponentName != ComponentID || (digitalTwinModule.componentTwin.ComponentName == ComponentID &&
                       digitalTwinModule.componentTwin.PartNo != PartNumber.ToString()))
                    {
                        var material = digitalTwinModule.LoadMaterial(materialNo);
                        var length = workPartLength / 1000;
                        digitalTwinModule.NewPart(ComponentID, PartNumber.ToString(), material, workPartDiameter, workPartLength, length);
                    }

                    if (Log.CheckLogLevel(LogLevel.Debug))
                    {
                        Log.Write(LogLevel.Debug, "NewPartCreated");
                    }
                    break;
                case RenvivanActions.NewOperationActionType:
                    // Creates the first operation when the part has none, using the stored offsets
                    // and the insert loaded for insertNo.
                    if (digitalTwinModule?.componentTwin != null && digitalTwinModule.componentTwin.machineOperations.Count == 0)
                    {
                        var toolOffset = new Tuple<double, double>(toolOffsetW, toolOffsetU);
                        var workPieceOffset = new Tuple<double, double>(workPieceOffsetW, workPieceOffsetU);
                        var cuttingInsert = digitalTwinModule.LoadInsert(insertNo);
                        digitalTwinModule.NewOperation(OperationID, toolOffset, workPieceOffset, cuttingInsert);
                    }

                    // Adds an operation when the latest one's name differs from OperationID, so a
                    // repeated OperationID adds nothing.
                    if (digitalTwinModule?.componentTwin != null &&
                        (digitalTwinModule.componentTwin.machineOperations[digitalTwinModule.componentTwin.machineOperations.Count - 1].Name != OperationID))
                    {
                        var toolOffset = new Tuple<double, double>(toolOffsetW, toolOffsetU);
                        var workPieceOffset = new Tuple<double, double>(workPieceOffsetW, workPieceOffsetU);
                        var cuttingInsert = digitalTwinModule.LoadInsert(insertNo);
                        digitalTwinModule.NewOperation(OperationID, toolOffset, workPieceOffset, cuttingInsert);
                    }           
                    if (Log.CheckLogLevel(LogLevel.Debug))
                    {
                        Log.Write(LogLevel.Debug, "NewOperationCreated");
                    }
                    break;
                // Both probing actions share this branch: each sets its own value and flag, and a
                // point is added only once both halves are present.
                case RenvivanActions.ProbingPositionActionType:
                case RenvivanActions.ProbingDiameterActionType:
                    if (actionType == RenvivanActions.ProbingPositionActionType)
                    {
                        probingPosition = (double)request1 / 1000;
                        IsPositionRecieved = true;
                    }
                    if (actionType == RenvivanActions.ProbingDiameterActionType)
                    {
                        probingDiameter = (double)request1 / 1000;
                        IsDiameterRecieved = true;
                    }

                    // Until a part with at least one operation exists, the flags stay set and
                    // later values overwrite the stored ones. Example: position 15000 and diameter
                    // 48200 add the point (15, 48.2) to the latest operation, which is then saved.
                    if (digitalTwinModule?.componentTwin != null && digitalTwinModule.componentTwin.machineOperations.Count > 0 && IsPositionRecieved && IsDiameterRecieved)
                    {
                        digitalTwinModule.componentTwin.machineOperations[digitalTwinModule.componentTwin.machineOperations.Count - 1].probingProfile.Add(
                            new Tuple<double, double>(probingPosition, probingDiameter));
                        digitalTwinModule.SaveOperation();
                        if (Log.CheckLogLevel(LogLevel.Debug))
                        {
                            Log.Write(LogLevel.Debug, "Measured Diameter received");
                        }
                        // Both flags are cleared so the next point needs a fresh position and
                        // diameter.
                        IsPositionRecieved = IsDiameterRecieved = false;
                    }
                    break;
            }
        }

        /// <summary>
        /// Answers a twin-diameter request for zPos with the latest operation's twin diameter,
        /// scaled back up by 1000 to the machine's integer form.
        /// </summary>
        private void SendTwinDiameter(int zPos, DigitalTwinModule digitalTwinModule)
        {
            // Stays 0 when no part or operation exists, so the machine still gets a reply.
            var dia = 0;

            if (digitalTwinModule?.componentTwin != null && digitalTwinModule.componentTwin.machineOperations.Count > 0)
            {
                // Example: a twin diameter of 48.2004 times 1000 rounds to 48200.
                dia = (int)Math.Round(digitalTwinModule.componentTwin.machineOperations[digitalTwinModule.componentTwin.machineOperations.Count - 1].TwinDiameter(zPos) * 1000);
            }

            // The send is not awaited, so the debug line below is written whether or not the send
            // has finished.
            machineManager.SendActionAsync(RenvivanActions.SendTwinDiameterActionType,
                dia, ActionClass.Acknowledged, requireLicense: false);
            if (Log.CheckLogLevel(LogLevel.Debug))
            {
                Log.Write(LogLevel.Debug, "Twin Diameter sent");
            }
        }

        /// <summary>
        /// TryAdd leaves any entry already stored under the same action ID unchanged, so calling
        /// this again does not replace earlier metadata.
        /// </summary>
        private void AddRenvivanActions()
        {
            /* ComTest */
            var action = RenvivanActions.ComTestToMachine;
            KnownActions.KnownActionsMetadata.TryAdd(ActionId.Get(action, ActionClass.Acknowledged),
                new ActionMetadata("ComTest", "desc", "renvivan", (logEntry => { return "ComTest"; }), action, ActionClass.Acknowledged,
                    ActionDirection.ToMachine, true));

            // Set Result is registered as going to the machine.
            action = RenvivanActions.SetResultActionType;
            KnownActions.KnownActionsMetadata.TryAdd(ActionId.Get(action, ActionClass.Acknowledged),
                new ActionMetadata("Set Result", "Send a value to the machine", "renvivan", (logEntry => { return "Set Result"; }), action, ActionClass.Acknowledged,
                ActionDirection.ToMachine, true, int.MaxValue, int.MinValue));

            // Tool offset U is registered as coming from the machine, matching its handler in
            // OnMiscellaneousActions.
            action = RenvivanActions.ToolOffsetUActionType;
            KnownActions.KnownActionsMetadata.TryAdd(ActionId.Get(action, ActionClass.Acknowledged),
                new ActionMetadata("Tool offset U axis", "Send tool offset in μm", "renvivan", (logEntry => { return "Tool offset U axis"; }), action, ActionClass.Acknowledged,
                     ActionDirection.FromMachine, true, int.MaxValue, int.MinValue));
        }
    }
}
