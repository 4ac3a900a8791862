/*
 * Hosts a page that moves the user through a setup stage, then pass and finish stages, and picks
 * the child view from whichever object it holds: a setup object or a data object. On first render
 * it restores one of them from persisted storage. It subscribes to events on each so that child
 * views can ask it to re-render, reset, restart, change preferences or persist. Saves are
 * debounced through a short delay, so a burst of requests writes storage once. Two button
 * components confirm through a modal before calling reset or restart on the setup or data object,
 * whose events this page subscribes to.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.ClientBackend.Localization;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.NPass.Data;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.SilentToolsPlus;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.Common.Extensions;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.NPass
{
    /// <summary>
    /// Reachable at /npass; the page overrides Dispose from SubscribingComponent so that pending
    /// state is persisted when the page is left.
    /// </summary>
    [Route("/npass")]
    public class NPass : SubscribingComponent
    {
        [Inject]
        private AppState appState { get; set; } = default!;

        [Inject]
        private ISettingsManager settingsManager { get; set; } = default!;

        /// <summary>
        /// Stays true until the first OnAfterRender has restored state, so the render tree shows
        /// only the loading tile until Setup or NPassData exists.
        /// </summary>
        private bool isLoading = true;

        /// <summary>
        /// Backing fields for Setup and NPassData; outside the short hand-over steps in the
        /// handlers below, at most one of them is non-null, and StoreData persists whichever one it
        /// finds.
        /// </summary>
        private NPassSetup _Setup;
        private NPassData _NPassData;

        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {

            // Restoration happens after the first render, so this branch is what that first render
            // shows; the early return keeps the stage views from being built with no state.
            if (isLoading)
            {

                __builder.OpenComponent<Tile>(0);
                __builder.AddComponentParameter(1, "CssClass", "grs-1 gcs-1 gre-end gce-end d-grid align-content-center justify-content-center");
                __builder.AddAttribute(2, "ChildContent", (RenderFragment)((__builder2) =>
                {
                    __builder2.OpenComponent<Loading_Large>(3);
                    __builder2.CloseComponent();

                }));

                __builder.CloseComponent();
                return;

            }
            // The setup view is shown when no data object exists yet, and also when the data
            // object itself reports the Setup stage.
            if (NPassData == null || NPassData?.ProgressState == NPassProgressState.Setup)
            {
                __builder.OpenComponent<NPass_SetUp>(4);
                __builder.AddComponentParameter(5, "Setup", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<NPassSetup>(Setup));
                __builder.CloseComponent();
            }

            if (NPassData != null)
            {

                // Pass stage: the data object is cascaded so that descendants receive it without
                // explicit parameters.
                if (NPassData?.ProgressState == NPassProgressState.Pass)
                {
                    __builder.OpenComponent<CascadingValue<NPassData>>(6);
                    __builder.AddComponentParameter(7, "Value", NPassData);
                    __builder.AddComponentParameter(8, "ChildContent", (RenderFragment)((__builder2) => {
                        // The exact runtime type is compared, so only an NPassData_WearAndOffset
                        // instance gets the wear-and-offset view; every other data type, including
                        // any subclass of it, falls to the program-change view.
                        if (NPassData.GetType() == typeof(NPassData_WearAndOffset))
                        {
                            __builder2.OpenComponent<NPass_Pass_WearAndOffset>(9);
                            __builder2.CloseComponent();

                        }
                        else
                        {
                            __builder2.OpenComponent<NPass_Pass_ProgramChange>(10);
                            __builder2.CloseComponent();

                        }
                    }));
                    __builder.CloseComponent();
                }
            }
            if (NPassData != null)
            {

                // Finish stage: the same cascaded data feeds the result view.
                if (NPassData?.ProgressState == NPassProgressState.Finish)
                {
                    __builder.OpenComponent<CascadingValue<NPassData>>(11);
                    __builder.AddComponentParameter(12, "Value", NPassData);
                    __builder.AddComponentParameter(13, "ChildContent", (RenderFragment)((__builder2) => {
                        __builder2.OpenComponent<NPass_Result>(14);
                        __builder2.CloseComponent();

                    }));
                    __builder.CloseComponent();
                }
            }
        }


        /// <summary>
        /// Assigning a non-null setup wires its events to this page and seeds its initial measured
        /// diameter. Assigning null only drops the reference.
        /// </summary>
        private NPassSetup Setup
        {
            get
            {
                return _Setup;
            }
            set
            {
                _Setup = value;

                if (value != null)
                {
                    _Setup.StateHasChangedEvent += NPassData_StateHasChanged;
                    _Setup.ResetNPassEvent += NPassData_ResetNPassEvent;
                    _Setup.IsFinishedEvent += Trigger_SetupIsFinished;
                    _Setup.StoreEvent += StoreData;

                    // The diameter kept in appState survives leaving the page because Dispose
                    // writes it back. Reset and restart zero it before creating a new setup, so
                    // the new setup starts from 0.
                    _Setup.InitialMeasuredDiameter = appState.NPassMeasuredDiameter;

                    // A render is requested so that the new setup view appears without waiting for
                    // a user event.
                    NPassData_StateHasChanged();
                }

            }

        }

        /// <summary>
        /// Assigning a non-null data object overwrites its workflow and cut-side choices with the
        /// values in persisted storage, then wires its events. So restored data always follows the
        /// last saved preference, not the values stored with the data.
        /// </summary>
        public NPassData NPassData
        {
            get
            {
                return _NPassData;
            }
            set
            {
                _NPassData = value;

                if (value != null)
                {
                    value.Setup.IsRadialWorkflowSelected = settingsManager.GetSettings<BlazorApp.Data.NPassStorage>().IsRadialWorkflowSelected;
                    value.Setup.IsNegativeCutsideSelected = settingsManager.GetSettings<BlazorApp.Data.NPassStorage>().IsNegativeCutsideSelected;
                    value.StateHasChanged += NPassData_StateHasChanged;
                    value.RestartNPassEvent += NPassData_RestartNPassEvent;
                    value.CutsideOrWorkflowHasChangedEvent += NPassData_UpdateCutsideOrWorkflow;
                    value.StoreData += StoreData;

                    NPassData_StateHasChanged();
                }

            }

        }

        /// <summary>
        /// Restoration runs only on the first render and picks one of three cases. Both slots empty
        /// gives a fresh setup. A saved setup gives a setup rebuilt from it. Saved data alone gives
        /// a data object whose subclass follows IsWearAndOffsetSelected. Settings are rebuilt in
        /// each case, so units and texts follow the current user preferences.
        /// </summary>
        protected override void OnAfterRender(bool firstRender)
        {
            base.OnAfterRender(firstRender);

            if (firstRender == true)
            {

                var tempStorage = settingsManager.GetSettings<BlazorApp.Data.NPassStorage>();

                // If both slots were filled, the Setup branch wins; StoreData clears the other
                // slot on every save, so this matches what it writes.
                if (tempStorage.Data == null && tempStorage.Setup == null)
                {

                    Setup = new NPassSetup(InitiateNPassSettings());

                }
                else if (tempStorage.Setup != null)
                {

                    Setup = new NPassSetup(tempStorage.Setup, InitiateNPassSettings());

                }

                else if (tempStorage.Data != null)
                {

                    // The stored settings are replaced before the data object is built, so the
                    // restored data uses the current language and length unit rather than those
                    // that applied when it was saved.
                    tempStorage.Data.Settings = InitiateNPassSettings();

                    if (tempStorage.Data.Setup.IsWearAndOffsetSelected)
                    {
                        NPassData = new NPassData_WearAndOffset(tempStorage.Data);
                    }


                    else
                    {
                        NPassData = new NPassData_ProgramChange(tempStorage.Data);

                    }


                }

                // ResetOnLoad throws away what was just restored: the reset creates a fresh setup,
                // zeroes the diameter and persists that.
                if (tempStorage.ResetOnLoad)
                {
                    NPassData_ResetNPassEvent();
                }

                // Loading is cleared only after restoration, and the render must be requested here
                // because the state changed after the render that showed the loading tile.
                isLoading = false;

                NPassData_StateHasChanged();
            }

        }

        /// <summary>
        /// Called when the setup reports it is finished. The data object is built from the setup's
        /// data and settings before Setup is cleared; reversing the two steps would hand null to
        /// the constructors.
        /// </summary>
        private void Trigger_SetupIsFinished()
        {
            if (Setup.IsWearAndOffsetSelected)
            {

                NPassData = new NPassData_WearAndOffset(Setup?.Data, Setup?.Settings);
            }
            else
            {
                NPassData = new NPassData_ProgramChange(Setup?.Data, Setup?.Settings);
            }

            // Once Setup is null, StoreData takes its data branch, so storage now holds the data
            // object and an empty setup slot.
            Setup = null;

            StoreData();
        }

        /// <summary>
        /// Events can arrive outside the renderer's synchronization context, so the render request
        /// is routed through InvokeAsync; the returned task is not awaited.
        /// </summary>
        private void NPassData_StateHasChanged()
        {

            InvokeAsync(() => { StateHasChanged(); });
        }

        /// <summary>
        /// Data is cleared before the new setup is assigned, so the render shows only the setup
        /// view. The new setup gets no earlier setup values, only freshly built settings, and the
        /// final save stores it.
        /// </summary>
        public void NPassData_ResetNPassEvent()
        {
            NPassData = null;

            appState.NPassMeasuredDiameter = 0;

            Setup = new NPassSetup(InitiateNPassSettings());

            StoreData();
        }

        /// <summary>
        /// A restart keeps the current inputs: the new setup is seeded from NPassData.Setup, so it
        /// must be created before NPassData is set to null, or that read would fail.
        /// </summary>
        public void NPassData_RestartNPassEvent()
        {
            appState.NPassMeasuredDiameter = 0;

            Setup = new NPassSetup(NPassData.Setup, InitiateNPassSettings());

            NPassData = null;

            StoreData();
        }

        /// <summary>
        /// Copies the data object's workflow and cut-side choices onto the storage object returned
        /// by the settings manager, then requests a save. With no data object, nothing changes.
        /// </summary>
        public void NPassData_UpdateCutsideOrWorkflow()
        {
            if (NPassData != null)
            {
                settingsManager.GetSettings<BlazorApp.Data.NPassStorage>().IsRadialWorkflowSelected = NPassData.Setup.IsRadialWorkflowSelected;
                settingsManager.GetSettings<BlazorApp.Data.NPassStorage>().IsNegativeCutsideSelected = NPassData.Setup.IsNegativeCutsideSelected;

                StoreData();
            }
        }

        /// <summary>
        /// Holds one entry per StoreData call still inside its delay; only its count matters.
        /// </summary>
        List<bool> OnlySaveWhenIAmEmpty_Buffer = new List<bool>();
        /// <summary>
        /// Each call adds an entry, waits 10 ms and removes one entry; only the call that leaves
        /// the list empty saves. Example: three calls within 10 ms raise the count to 1, 2 and 3;
        /// the first two completions leave 2 and 1 and skip, and the third leaves 0 and saves once.
        /// That save reflects the state at that moment.
        /// </summary>
        public async void StoreData()
        {

            OnlySaveWhenIAmEmpty_Buffer.Add(true);

            await Task.Delay(TimeSpan.FromMilliseconds(10));

            OnlySaveWhenIAmEmpty_Buffer.Remove(true);

            if (OnlySaveWhenIAmEmpty_Buffer.Count == 0)
            {

                // The storage object is fetched again at save time, so it includes preference
                // changes written by NPassData_UpdateCutsideOrWorkflow.
                var tempStorage = settingsManager.GetSettings<BlazorApp.Data.NPassStorage>();

                // Exactly one slot is filled and the other is cleared, so the next load has a
                // single case to restore. If both objects are null, the storage is saved with its
                // slots unchanged.
                if (Setup != null)
                {

                    tempStorage.Setup = Setup.Data;
                    tempStorage.Data = null;

                }
                else if (NPassData != null)
                {
                    tempStorage.Data = NPassData.Data;
                    tempStorage.Setup = null;
                }

                settingsManager.SaveSettings(tempStorage);

            }



        }

        /// <summary>
        /// Builds a fresh settings object from the user's length-unit preference and a set of text
        /// keys indexed into R; it is called on every restore, reset and restart.
        /// </summary>
        private NPassSettings InitiateNPassSettings()
        {
            NPassSettings tempSettings = new NPassSettings();

            var tempUserPrefs = settingsManager.GetSettings<BlazorApp.Data.UserPreferences>();


            //UnitString
            tempSettings.Units.UnitString = R[tempUserPrefs.LengthUnit.GetDescription()];


            //UnitType
            tempSettings.Units.UnitType = tempUserPrefs.LengthUnit == LengthUnit.inch ? LengthUnitType.imperial : LengthUnitType.metric;

            //Strings
            tempSettings.Strings.Close = R["Button_Close"];
            tempSettings.Strings.CenterInTolerance = R["NPass_CenterInTolerance"];
            tempSettings.Strings.Deviation = R["Common_Deviation"];
            tempSettings.Strings.Deviation_Diametrical = R["NPass_Deviation_Diametrical"];
            tempSettings.Strings.Diameter_Final = R["NPass_Diameter_Final"];
            tempSettings.Strings.Diameter_Initial_Measured = R["NPass_Diameter_Initial_Measured"];

            tempSettings.Strings.Diameter_Measured = R["NPass_Diameter_Measured"];
            tempSettings.Strings.Diameter_Target = R["NPass_Diameter_Target"];
            tempSettings.Strings.Diameter_Target_Calculated = R["NPass_Diameter_Target_Calculated"];
            tempSettings.Strings.Diameter_Target_Nominal = R["NPass_Diameter_Target_Nominal"];

            tempSettings.Strings.ForPass = R["NPass_ForPassX"];
            tempSettings.Strings.ISOTolerances = R["NPass_ISOTolerance"];
            tempSettings.Strings.Limit = R["Common_Limit"];
            tempSettings.Strings.Pass = R["Common_Pass"];
            tempSettings.Strings.Start = R["Common_Start"];
            tempSettings.Strings.Tolerance_Upper = R["NPass_Tolerance_Upper"];
            tempSettings.Strings.Tolerance_Lower = R["NPass_Tolerance_Lower"];
            tempSettings.Strings.Next = R["Common_Next"];

            tempSettings.Strings.Reset = R["Common_Reset"];
            tempSettings.Strings.ResetMessage = R["Common_ResetMessage"];
            tempSettings.Strings.Restart = R["Common_Restart"];
            tempSettings.Strings.RestartMessage = R["Common_RestartMessage"];
            tempSettings.Strings.Result = R["NPass_Result"];
            tempSettings.Strings.PassHistory = R["NPass_PassHistory"];

            tempSettings.Strings.PleaseVerify = R["Common_PleaseVerify"];
            tempSettings.Strings.SetupInformation = R["NPass_SetupInformation"];



            tempSettings.Strings.ProgrammedDiameter_Pass = R["NPass_ProgrammedDiameter_Pass"];
            tempSettings.Strings.CutSide = R["NPass_CutSide"];
            tempSettings.Strings.Workflow_Diametrical = R["NPass_Workflow_Diametrical"];
            tempSettings.Strings.Workflow_Radial = R["NPass_Workflow_Radial"];
            tempSettings.Strings.RadialWearOffsetForPass = R["NPass_RadialWearOffsetForPass"];
            tempSettings.Strings.DiametricalWearOffsetForPass = R["NPass_DiametricalWearOffsetForPass"];
            tempSettings.Strings.TargetForThisPass = R["NPass_TargetForThisPass"];
            tempSettings.Strings.MeasureDiameterAfterCut = R["NPass_MeasureDiameterAfterCut"];
            tempSettings.Strings.TargetDiameter = R["NPass_TargetDiameter"];

            tempSettings.Strings.ProgramChange = R["NPass_ProgramChange"];

            tempSettings.Strings.TitleSetup = R["NPass_TitleSetup"];
            tempSettings.Strings.ProgrammedDiameters = R["NPass_ProgrammedDiameters"];

            tempSettings.Strings.WearAndOffsetAdjustment = R["NPass_WearAndOffsetAdjustment"];
            tempSettings.Strings.WearOffset = R["NPass_WearOffset"];

            tempSettings.Strings.InputValidaton_TargetDiameter_TooHigh = R["NPass_InputValidaton_TargetDiameter_TooHigh"];
            tempSettings.Strings.InputValidaton_TargetDiameter_TooLow = R["NPass_InputValidaton_TargetDiameter_TooLow"];
            tempSettings.Strings.InputValidaton_Tolerance_Warning_Equal = R["NPass_InputValidaton_Tolerance_Warning_Equal"];
            tempSettings.Strings.InputValidaton_Tolerance_Warning_LowerMoreThanUpper = R["NPass_InputValidaton_Tolerance_Warning_LowerMoreThanUpper"];
            tempSettings.Strings.InputValidaton_Tolerance_Warning_UpperLessThanLower = R["NPass_InputValidaton_Tolerance_Warning_UpperLessThanLower"];
            tempSettings.Strings.InputValidaton_Diameter_Target_Nominal_LowerThanMeasured = R["NPass_InputValidaton_Diameter_Target_Nominal_LowerThanMeasured"];
            tempSettings.Strings.InputValidaton_ValueAtMost = R["NPass_InputValidaton_ValueAtMost"];
            tempSettings.Strings.InputValidaton_ValueAtLeast = R["NPass_InputValidaton_ValueAtLeast"];
            // This one key uses the shared InputValidation_ prefix, not an NPass_ key, so it
            // changes together with other screens that use that key.
            tempSettings.Strings.InputValidaton_NotValidInput = R["InputValidation_InvalidNumber"];

            return tempSettings;



        }


        /// <summary>
        /// Saves through the debounced path, so the write happens about 10 ms after disposal.
        /// </summary>
        public override void Dispose()
        {
            StoreData();
            // The setup's current measured diameter is copied back to appState, so the Setup
            // setter can seed it when the page opens again; no diameter is kept when the page
            // closes during the pass or finish stages.
            if (Setup != null)
            {
                appState.NPassMeasuredDiameter = Setup.InitialMeasuredDiameter;
            }


        }



    }




    /// <summary>
    /// A reset button with a confirmation modal that works in every stage: it receives Setup as a
    /// parameter during setup and the cascaded NPassData later.
    /// </summary>
    public class NPass_ResetButton : ComponentBase
    {
        Eldatix.Mitedor.BrameNia.Blazor.Components.Modal.ModalVerify ModalVerify { get; set; }
        bool isResetButtonPushed { get; set; } = false;
        NPassStrings Strings { get; set; }


        [CascadingParameter]
        public NPassData NPassData { get; set; }
        [Parameter]
        public NPassSetup Setup { get; set; }
        [Parameter]
        public bool isPrimaryButton { get; set; }
        protected override void OnParametersSet()
        {
            base.OnParametersSet();
            // Texts come from the setup's settings when they exist, else from the data's settings,
            // else Strings stays null; the null-conditional reads below then render empty texts.
            Strings = Setup?.Settings.Strings != null ? Setup.Settings.Strings : NPassData?.Settings.Strings;
        }

        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            __builder.OpenComponent<Eldatix.Mitedor.BrameNia.Blazor.Components.Input.Button>(0);
            // The click only opens the modal; the reset runs only after the modal reports a
            // verified exit. The reference is empty until the modal has rendered, hence the
            // null-conditional call.
            __builder.AddComponentParameter(1, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, (global::System.Action)(() => { ModalVerify?.Activate(); ; })));
            __builder.AddComponentParameter(2, "Icon", "delete");
            __builder.AddComponentParameter(3, "Color", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Eldatix.Mitedor.BrameNia.Blazor.Components.Input.ButtonColor>(isPrimaryButton ? global::Eldatix.Mitedor.BrameNia.Blazor.Components.Input.ButtonColor.Primary : global::Eldatix.Mitedor.BrameNia.Blazor.Components.Input.ButtonColor.Secondary));
            __builder.AddAttribute(4, "ChildContent", (RenderFragment)((__builder2) => {
                __builder2.AddContent(5, Strings?.Reset);
            }
            ));
            __builder.CloseComponent();
            __builder.AddMarkupContent(6, "\n\n");
            __builder.OpenComponent<Eldatix.Mitedor.BrameNia.Blazor.Components.Modal.ModalVerify>(7);
            // The modal reports a bool through ExitEvent, which is passed on to
            // TriggerResetNPassEvent.
            __builder.AddComponentParameter(8, "ExitEvent", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<System.Boolean>>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.Boolean>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => TriggerResetNPassEvent(__value), false))));
            __builder.AddComponentParameter(9, "TextDescription", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>(Strings?.ResetMessage));
            __builder.AddComponentParameter(10, "IsWarning", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(true));
            __builder.AddComponentParameter(11, "TextButtonVerify", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>(Strings?.Reset));
            __builder.AddComponentParameter(12, "IconButtonVerify", "delete_forever");
            __builder.AddComponentParameter(13, "TextTitle", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>(Strings?.PleaseVerify));
            __builder.AddComponentParameter(14, "TextButtonCancel", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>(Strings?.Close));
            // Captures the rendered modal instance so that the button's click handler can call
            // Activate on it.
            __builder.AddComponentReferenceCapture(15, (__value) => {
                ModalVerify = (Eldatix.Mitedor.BrameNia.Blazor.Components.Modal.ModalVerify)__value;
            }
            );
            __builder.CloseComponent();
        }
        /// <summary>
        /// Nothing happens on a cancelled exit. When verified, Setup takes precedence over the data
        /// object, the same order used to choose Strings.
        /// </summary>
        void TriggerResetNPassEvent(bool isVerified)
        {
            if (isVerified)
            {
                if (Setup != null)
                {
                    Setup.ResetNPass();
                }
                else
                {
                    NPassData?.ResetNPass();
                }
            }
        }




    }


    /// <summary>
    /// A restart button with a confirmation modal. Its texts are read from the cascaded NPassData
    /// without null checks, so it must be placed under a cascaded data object.
    /// </summary>
    public class NPass_RestartButton : ComponentBase
    {
        Eldatix.Mitedor.BrameNia.Blazor.Components.Modal.ModalVerify ModalVerify { get; set; }
        bool isResetButtonPushed { get; set; } = false;

        [CascadingParameter]
        public NPassData NPassData { get; set; }

        [Parameter]
        public bool isPrimaryButton { get; set; }
        /// <summary>
        /// Calls RestartNPass on the cascaded data only when the modal reports a verified exit; the
        /// page's restart handler then builds a new setup from that data's setup values.
        /// </summary>
        void TriggerResetNPassEvent(bool isVerified)
        {
            if (isVerified)
            {
                NPassData.RestartNPass();
            }
        }
        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            __builder.OpenComponent<Eldatix.Mitedor.BrameNia.Blazor.Components.Input.Button>(0);
            // The modal reference is filled only after the first render; the click handler calls
            // Activate on it without a null check.
            __builder.AddComponentParameter(1, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, (global::System.Action)(() => { ModalVerify.Activate(); ; })));
            __builder.AddComponentParameter(2, "Icon", "restart_alt");
            __builder.AddComponentParameter(3, "Color", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Eldatix.Mitedor.BrameNia.Blazor.Components.Input.ButtonColor>(isPrimaryButton ? global::Eldatix.Mitedor.BrameNia.Blazor.Components.Input.ButtonColor.Primary : global::Eldatix.Mitedor.BrameNia.Blazor.Components.Input.ButtonColor.Secondary));
            __builder.AddAttribute(4, "ChildContent", (RenderFragment)((__builder2) => {
                __builder2.AddContent(5, NPassData.Settings.Strings.Restart);
            }
            ));
            __builder.CloseComponent();
            __builder.AddMarkupContent(6, "\n\n");
            __builder.OpenComponent<Eldatix.Mitedor.BrameNia.Blazor.Components.Modal.ModalVerify>(7);
            __builder.AddComponentParameter(8, "ExitEvent", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<System.Boolean>>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.Boolean>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => TriggerResetNPassEvent(__value), false))));
            __builder.AddComponentParameter(9, "TextDescription", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>(NPassData.Settings.Strings.RestartMessage));
            __builder.AddComponentParameter(10, "IsWarning", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(true));
            __builder.AddComponentParameter(11, "TextButtonVerify", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>(NPassData.Settings.Strings.Restart));
            __builder.AddComponentParameter(12, "IconButtonVerify", "delete_forever");
            __builder.AddComponentParameter(13, "TextTitle", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>(NPassData.Settings.Strings.PleaseVerify));
            __builder.AddComponentParameter(14, "TextButtonCancel", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>(NPassData.Settings.Strings.Close));
            __builder.AddComponentReferenceCapture(15, (__value) => {
                ModalVerify = (Eldatix.Mitedor.BrameNia.Blazor.Components.Modal.ModalVerify)__value;
            }
            );
            __builder.CloseComponent();
        }
    }


}
