/*
 * Renders and runs the advanced settings dialog for one machine manager service, which holds the
 * manufacturer and model header, an XML configuration import, the length and temperature unit
 * choices, the action channel and the host address. On initialization it loads the stored settings
 * for the registered manager and then tries to read the stored configuration file. If that read
 * fails it falls back to values the manager instance exposes. Importing a file writes it to a
 * fixed temp path and re-reads the form values from it. On a valid submit the work moves to the
 * thread pool, which closes the modal, creates and registers a manager if none exists, copies the
 * temp file to the manager's storage path, saves the settings and reconnects. Cancel deletes the
 * temp file and closes the modal.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Input;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Abstractions;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Configuration;
using Eldatix.Mitedor.BrameNia.ClientBackend.Localization;
using Eldatix.Mitedor.BrameNia.ClientBackend.MachineIntegration;
using Eldatix.Mitedor.BrameNia.ClientBackend.Notifications;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.MachineIntegration.Models;
using System.Threading;
using Microsoft.Extensions.DependencyInjection;
using Eldatix.Mitedor.Common;
using Eldatix.Mitedor.Common.Logging;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.MachineIntegration;

/// <summary>
/// Builds its markup by hand in BuildRenderTree. The form model holds only the action channel and
/// host name, so only those two are validated. The unit choices, header text and channel list live
/// in separate fields that the render and save code read directly.
/// </summary>
public class MachineAdvancedSettings : SubscribingComponent
{
    /// <summary>
    /// This attribute name is added to every rendered element, and the literal markup strings below
    /// contain the same value, so both must change together for scoped styles to keep matching.
    /// </summary>
    private const string CssScope = "b-9a2balwneb";

    /// <summary>
    /// Invoked by both the cancel path and the save path to dismiss the dialog that hosts this
    /// component. When it is null, nothing is closed.
    /// </summary>
    [Parameter]
    public Action? CloseModal { get; set; }

    /// <summary>
    /// Unit fields are bound to the radio groups rather than the form model. ApplyNewSettingsAsync
    /// copies them into the stored settings.
    /// </summary>
    private LengthUnit lengthUnit;
    private TemperatureUnit temperatureUnit;
    /// <summary>
    /// When true, an overlay covers the unit radios, because the loaded configuration file supplied
    /// the units.
    /// </summary>
    private bool isUnitsReadFromConfigFile;

    private string manufacturer = string.Empty;
    private string modelNumber = string.Empty;
    /// <summary>
    /// Option values for the action channel select. The list is refilled either from the
    /// configuration file or from the manager instance, and never from both.
    /// </summary>
    private readonly List<int> AvailableActionChannels = new();

    private IMachineManagerCpc1? MachineManagerCpc1Instance
    {
        get
        {
            // The lock is a private instance field, so it only serializes accesses made by this
            // component, such as a render racing the thread-pool save.
            using var scope = machineManagerInstanceLock.EnterScope();

            // Each access re-queries the registered external services and takes the first one
            // implementing the manager interface. Code that reads this property several times may
            // see a different result each time.
            var instance = ExternalConnectivity.ExternalServices.OfType<IMachineManagerCpc1>().FirstOrDefault();

            if (instance is not null)
                return instance;

            return null;
        }
    }


    [Inject]
    private IServiceProvider ServiceProvider { get; set; } = null!;

    [Inject]
    private IMachineService MachineService { get; set; } = null!;

    [Inject]
    private IExternalConnectivity ExternalConnectivity { get; set; } = null!;

    [Inject]
    private IStoragePathProvider storagePathProvider { get; set; } = null!;

    [Inject]
    private ISettingsManager settingsManager { get; set; } = null!;

    [Inject]
    private INotificationService notification { get; set; } = null!;

    /// <summary>
    /// Assigned in OnInitialized before the first render, since BuildRenderTree passes it to the
    /// EditForm and reads its properties.
    /// </summary>
    private AdvancedSettingsModel Model = null!;
    /// <summary>
    /// Set by LoadNewFile to the fixed temp path of an imported file, and cleared when the import
    /// fails. ApplyNewSettingsAsync copies the file from here, and Cleanup deletes it.
    /// </summary>
    private string tempFilePath = string.Empty;
    private readonly Lock machineManagerInstanceLock = new();

    private string Text(string key) => R[key];

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers must be constant per source position and increase within a frame,
        // because Blazor's diff uses them to match old and new output. New elements need fresh,
        // unique numbers.
        builder.OpenComponent<EditForm>(0);
        builder.AddComponentParameter(1, "class", "card-body");
        builder.AddComponentParameter(2, "Model", Model);
        // A submit only reaches ValidFormSubmitted after the DataAnnotationsValidator added in
        // BuildFormContent has accepted the model.
        builder.AddComponentParameter(3, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, ValidFormSubmitted));
        // The child content ignores the EditContext argument and always renders the same form
        // body.
        builder.AddAttribute(4, "ChildContent", (RenderFragment<EditContext>)(_ => BuildFormContent));
        builder.CloseComponent();
    }

    private void BuildFormContent(RenderTreeBuilder builder)
    {
        // Enables data-annotation validation on the model, which the ValidationMessage components
        // below display.
        builder.OpenComponent<DataAnnotationsValidator>(5);
        builder.CloseComponent();
        builder.AddMarkupContent(6, "\r\n\r\n    ");

        // Machine header
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "text-center");
        builder.AddAttribute(9, CssScope);
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "description text-small text-muted");
        builder.AddAttribute(12, CssScope);
        builder.AddContent(13, Text("AdvancedMachine_MachineManufacturerLabel"));
        builder.AddMarkupContent(14, "\r\n            ");
        builder.OpenElement(15, "span");
        builder.AddAttribute(16, "class", "text-white me-4");
        builder.AddAttribute(17, CssScope);
        builder.AddContent(18, manufacturer);
        builder.CloseElement();
        builder.AddMarkupContent(19, "\r\n\r\n            ");
        builder.AddContent(20, Text("AdvancedMachine_MachineModelLabel"));
        builder.AddMarkupContent(21, "\r\n            ");
        builder.OpenElement(22, "span");
        builder.AddAttribute(23, "class", "text-white");
        builder.AddAttribute(24, CssScope);
        builder.AddContent(25, modelNumber);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(26, "\r\n\r\n    ");

        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "class", "container-form py-5");
        builder.AddAttribute(29, CssScope);
        builder.AddMarkupContent(30, "<div class=\"isEmpty\" b-9a2balwneb></div>\r\n\r\n        ");

        // Configuration import
        builder.OpenElement(31, "div");
        builder.AddAttribute(32, "class", "w-100 d-flex justify-content-center");
        builder.AddAttribute(33, CssScope);
        builder.OpenElement(34, "label");
        builder.AddAttribute(35, "for", "config-file");
        builder.AddAttribute(36, "class", "btn btn-secondary d-inline-flex justify-content-center align-content-between w-fit-content");
        builder.AddAttribute(37, CssScope);
        builder.AddMarkupContent(38, "<span class=\"material-icons me-2\" b-9a2balwneb>\r\n                    import\r\n                </span>\r\n                ");
        builder.OpenElement(39, "span");
        builder.AddAttribute(40, CssScope);
        builder.AddContent(41, Text("AdvancedMachine_ImportConfiguration.Text"));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(42, "\r\n            ");
        // The file input is hidden, and the label above points to its id, so clicking the label
        // opens the picker. Its change event starts LoadNewFile.
        builder.OpenComponent<InputFile>(43);
        builder.AddComponentParameter(44, "id", "config-file");
        builder.AddComponentParameter(45, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, LoadNewFile));
        builder.AddComponentParameter(46, "accept", ".xml");
        builder.AddComponentParameter(47, "hidden", true);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(48, "\r\n        <div class=\"mx-5 border-start border-1 border-secondary h-100\" b-9a2balwneb></div>\r\n\r\n\r\n        ");

        // Units
        builder.OpenElement(49, "div");
        builder.AddAttribute(50, "class", "w-100 d-grid");
        builder.AddAttribute(51, CssScope);
        // The overlay is rendered only while units come from the configuration file. Clicks stop
        // propagating at it, so the radios beneath cannot be changed.
        if (isUnitsReadFromConfigFile)
        {
            builder.OpenElement(52, "div");
            builder.AddAttribute(53, "class", "w-100 h-100 grs-1 gcs-1 d-grid  bg-opacity-50 bg-dark justify-content-center z-3 ");
            builder.AddEventStopPropagationAttribute(54, "onclick", true);
            builder.AddAttribute(55, CssScope);
            builder.OpenElement(56, "div");
            builder.AddAttribute(57, "class", "bg-opacity-100  z-3");
            builder.AddAttribute(58, CssScope);
            builder.AddContent(59, Text("AdvancedMachine_UnitsSetInXml"));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.OpenElement(60, "div");
        builder.AddAttribute(61, "class", "w-100 grs-1 gcs-1 d-grid justify-content-center");
        builder.AddAttribute(62, CssScope);
        builder.OpenElement(63, "small");
        builder.AddAttribute(64, "class", "text-muted");
        builder.AddAttribute(65, CssScope);
        builder.AddContent(66, Text("Settings_WidgetUnits.Title"));
        builder.CloseElement();
        builder.AddMarkupContent(67, "\r\n                ");
        builder.OpenElement(68, "div");
        builder.AddAttribute(69, "class", "applicationGrid");
        builder.AddAttribute(70, CssScope);
        builder.OpenComponent<FormRadioEnum<LengthUnit>>(71);
        builder.AddComponentParameter(72, "Name", "lengthRadio");
        builder.AddComponentParameter(73, "Title", "Settings_LengthUnits_Title.Text");
        builder.AddComponentParameter(74, "Selection", lengthUnit);
        // Updates the field only. The value is not part of the validated model and is stored on
        // save.
        builder.AddComponentParameter(75, "SelectionChanged", EventCallback.Factory.Create<LengthUnit>(this, value => lengthUnit = value));
        builder.CloseComponent();
        builder.AddMarkupContent(76, "\r\n                    ");
        builder.OpenComponent<FormRadioEnum<TemperatureUnit>>(77);
        builder.AddComponentParameter(78, "Name", "temperatureRadio");
        builder.AddComponentParameter(79, "Title", "Temperature");
        builder.AddComponentParameter(80, "Selection", temperatureUnit);
        builder.AddComponentParameter(81, "SelectionChanged", EventCallback.Factory.Create<TemperatureUnit>(this, value => temperatureUnit = value));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(82, "\r\n        <div class=\"mx-5 border-start border-1 border-secondary h-100\" b-9a2balwneb></div>\r\n\r\n        ");

        // Action channel
        Expression<Func<int?>> actionChannelExpression = () => Model.ActionChannelIndex;

        // The same expression object drives both the select's ValueExpression and the
        // ValidationMessage's For, so messages are tied to the ActionChannelIndex field.
        builder.OpenElement(83, "div");
        builder.AddAttribute(84, "class", "d-grid");
        builder.AddAttribute(85, CssScope);
        builder.OpenElement(86, "div");
        builder.AddAttribute(87, "class", "d-grid place-self-center");
        builder.AddAttribute(88, CssScope);
        builder.OpenElement(89, "div");
        builder.AddAttribute(90, "class", "description");
        builder.AddAttribute(91, CssScope);
        builder.OpenElement(92, "label");
        builder.AddAttribute(93, "for", "inputActionChannel");
        builder.AddAttribute(94, "class", "form-label text-muted");
        builder.AddAttribute(95, CssScope);
        builder.AddContent(96, Text("AdvancedMachine_SelectActionChannel.Text"));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(97, "\r\n                ");
        builder.OpenElement(98, "div");
        builder.AddAttribute(99, "class", "has-validation");
        builder.AddAttribute(100, CssScope);
        builder.OpenComponent<ExtendedInputSelect<int?>>(101);
        builder.AddComponentParameter(102, "id", "inputActionChannel");
        builder.AddComponentParameter(103, "class", "form-select");
        builder.AddComponentParameter(104, "Value", Model.ActionChannelIndex);
        builder.AddComponentParameter(105, "ValueChanged", EventCallback.Factory.Create<int?>(this, value => Model.ActionChannelIndex = value));
        builder.AddComponentParameter(106, "ValueExpression", actionChannelExpression);
        builder.AddComponentParameter(107, "ChildContent", (RenderFragment)(options =>
        {
            // Only listed channels become options, with no empty entry. With an empty list the
            // select shows no choices, and an index that is not in the list has no matching
            // option.
            foreach (var channel in AvailableActionChannels)
            {
                options.OpenElement(108, "option");
                options.AddAttribute(109, "value", channel);
                options.AddAttribute(110, CssScope);
                options.AddContent(111, channel);
                options.CloseElement();
            }
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(112, "\r\n                    ");
        builder.OpenComponent<ValidationMessage<int?>>(113);
        builder.AddComponentParameter(114, "For", actionChannelExpression);
        builder.AddComponentParameter(115, "class", "invalid-feedback");
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(116, "\r\n\r\n        <div class=\"mx-5 border-end border-1 border-secondary h-100\" b-9a2balwneb></div>\r\n\r\n        ");

        // Host address
        Expression<Func<string>> hostNameExpression = () => Model.HostName;

        builder.OpenElement(117, "div");
        builder.AddAttribute(118, CssScope);
        builder.OpenElement(119, "div");
        builder.AddAttribute(120, "class", "has-validation");
        builder.AddAttribute(121, CssScope);
        builder.OpenElement(122, "div");
        builder.AddAttribute(123, "class", "description");
        builder.AddAttribute(124, CssScope);
        builder.OpenElement(125, "label");
        builder.AddAttribute(126, "for", "inputHostName");
        builder.AddAttribute(127, "class", "form-label text-muted");
        builder.AddAttribute(128, CssScope);
        builder.AddContent(129, Text("AdvancedMachine_HostAddress.Text"));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(130, "\r\n                ");
        // Two-way binding for the host name. The ValueExpression links validation of HostName to
        // this input and its message.
        builder.OpenComponent<InputText>(131);
        builder.AddComponentParameter(132, "id", "inputHostName");
        builder.AddComponentParameter(133, "class", "form-control");
        builder.AddComponentParameter(134, "Value", Model.HostName);
        builder.AddComponentParameter(135, "ValueChanged", EventCallback.Factory.Create<string>(this, value => Model.HostName = value));
        builder.AddComponentParameter(136, "ValueExpression", hostNameExpression);
        builder.CloseComponent();
        builder.AddMarkupContent(137, "\r\n                ");
        builder.OpenComponent<ValidationMessage<string>>(138);
        builder.AddComponentParameter(139, "For", hostNameExpression);
        builder.AddComponentParameter(140, "class", "invalid-feedback");
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(141, "\r\n        <div class=\"isEmpty\" b-9a2balwneb></div>");
        builder.CloseElement();
        builder.AddMarkupContent(142, "\r\n\r\n    ");

        // Buttons
        builder.OpenElement(143, "div");
        builder.AddAttribute(144, "class", "text-end mt-3");
        builder.AddAttribute(145, CssScope);
        builder.OpenComponent<Button>(146);
        builder.AddComponentParameter(147, "Type", ButtonType.Button);
        // Cancel does not submit the form; it deletes any imported temp file and closes the
        // dialog.
        builder.AddComponentParameter(148, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cleanup));
        builder.AddComponentParameter(149, "Color", ButtonColor.Secondary);
        builder.AddComponentParameter(150, "Icon", "close");
        builder.AddComponentParameter(151, "class", "me-2");
        builder.AddAttribute(152, "ChildContent", (RenderFragment)(content => content.AddContent(153, Text("Button_Cancel"))));
        builder.CloseComponent();
        // This comparison relies on MachineStatus declaration order, so any status declared after
        // Connecting counts as already connected. In that case the submit button is a
        // Button_Verify carrying the already-connected title and message instead of a plain save
        // button.
        if (MachineService.Status > MachineStatus.Connecting)
        {
            builder.OpenComponent<Button_Verify>(154);
            builder.AddComponentParameter(155, "CssClass", "btn btn-primary mx-2");
            builder.AddComponentParameter(156, "Position", Button_Verify.PopoverPosition.topCenter);
            builder.AddComponentParameter(157, "Title", Text("AdvancedMachine_MachineAlreadyConnected_Title"));
            builder.AddComponentParameter(158, "Text", Text("AdvancedMachine_MachineAlreadyConnected_Message"));
            builder.AddComponentParameter(159, "Type", ButtonType.Submit);
            builder.AddAttribute(160, "ChildContent", (RenderFragment)(content => content.AddContent(161, Text("AdvancedMachine_SaveAndConnect.Text"))));
            builder.CloseComponent();
        }
        else
        {
            builder.OpenComponent<Button>(162);
            builder.AddComponentParameter(163, "Type", ButtonType.Submit);
            builder.AddComponentParameter(164, "Color", ButtonColor.Primary);
            builder.AddComponentParameter(165, "Icon", "save");
            builder.AddAttribute(166, "ChildContent", (RenderFragment)(content => content.AddContent(167, Text("AdvancedMachine_SaveAndConnect.Text"))));
            builder.CloseComponent();
        }
        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        base.OnInitialized();

        Log.Write(LogLevel.Debug, nameof(MachineAdvancedSettings) + " OnInitialized");

        // Stays empty unless stored settings supply a configuration file path.
        var filePath = string.Empty;

        var externalConnectivitySettings = settingsManager.GetSettings<ExternalConnectivitySettings>();

        if (MachineManagerCpc1Instance is not null)
        {
            // Stored settings are keyed by the manager id's string form. Without a matching entry
            // the model stays null here and is created empty below.
            if (externalConnectivitySettings.ServiceConfigs.TryGetValue(MachineManagerCpc1Instance.Id.ToString(), out var serviceConfig))
            {
                // Fills a missing specific configuration with defaults on the fetched settings
                // object, so the type check below succeeds. Nothing is saved here.
                if (serviceConfig.SpecificConfig is null)
                    serviceConfig.SpecificConfig = new MachineManagerCpc1Settings();

                if (serviceConfig.SpecificConfig is MachineManagerCpc1Settings fetchedSettings)
                {
                    Model = new()
                    {
                        ActionChannelIndex = fetchedSettings.ActionChannelIndex,
                        HostName = fetchedSettings.HostName
                    };

                    // Null stored units keep the fields' current values, which are the enum
                    // defaults on first initialization.
                    lengthUnit = fetchedSettings.LengthUnit ?? lengthUnit;
                    temperatureUnit = fetchedSettings.TemperatureUnit ?? temperatureUnit;
                    isUnitsReadFromConfigFile = fetchedSettings.IsUnitsReadFromConfigFile ?? false;
                    filePath = fetchedSettings.ConfigurationXmlFilePath ?? string.Empty;
                }
            }
        }

        if (Model is null)
            Model = new AdvancedSettingsModel();

        // A successful file read overwrites the model, the units, the header and the channel list
        // from the file. Only when it fails are the header and channels taken from the live
        // manager instance.
        if (!TryGetConfigurationFromFile(filePath))
        {
            manufacturer = InitializeManufacturer();
            // Falls back to the localized not-specified text when the instance is missing or
            // reports no model number.
            modelNumber = !string.IsNullOrEmpty(MachineManagerCpc1Instance?.ConfigurationModelNumber) ? MachineManagerCpc1Instance.ConfigurationModelNumber : R["Common_NotSpecified"];
            AvailableActionChannels.Clear();
            AvailableActionChannels.AddRange(MachineManagerCpc1Instance?.ConfigurationAvailableChannels ?? []);
        }
    }

    private void ValidFormSubmitted(EditContext editContext)
    {
        // The save runs on the thread pool without being awaited, so the submit handler returns at
        // once and exceptions from the save do not reach the form.
        _ = Task.Run(ApplyNewSettingsAsync);
    }

    private async Task ApplyNewSettingsAsync()
    {
        // The dialog is closed before any work starts, so the user sees no outcome of the save
        // here.
        CloseModal?.Invoke();

        var machineManager = MachineManagerCpc1Instance;
        if (machineManager is null)
        {
            // When no manager is registered, one is built from the service provider and added to
            // the external services before its id is used for paths and settings.
            machineManager = ActivatorUtilities.CreateInstance<MachineManagerCpc1>(ServiceProvider);
            ExternalConnectivity.AddService(machineManager);
        }

        // The destination is a per-manager path built from the manager id. It is stored as the
        // configuration path even when no new file was imported in this session.
        var fileDestinationPath = storagePathProvider.GetPathForFile("MachineConfiguration.xml", "ExternalServices", nameof(MachineManagerCpc1), machineManager.Id.ToString());
        if (!string.IsNullOrEmpty(tempFilePath) && File.Exists(tempFilePath))
        {
            // Overwrites any earlier configuration at the destination, then removes the temp copy.
            File.Copy(tempFilePath, fileDestinationPath, true);
            TryDeleteFile(tempFilePath);
        }

        var externalConnectivitySettings = settingsManager.GetSettings<ExternalConnectivitySettings>();

        // Settings are written only when an entry for this manager's id exists. Otherwise the
        // values from the form are not persisted.
        if (externalConnectivitySettings.ServiceConfigs.TryGetValue(machineManager.Id.ToString(), out var serviceConfig))
        {
            serviceConfig.IsEnabled = true;

            if (serviceConfig.SpecificConfig is null)
                serviceConfig.SpecificConfig = new MachineManagerCpc1Settings();

            if (serviceConfig.SpecificConfig is MachineManagerCpc1Settings fetchedSettings)
            {
                // The model values are copied as they are, including a null channel index.
                fetchedSettings.HostName = Model?.HostName;
                fetchedSettings.ActionChannelIndex = Model?.ActionChannelIndex;
                fetchedSettings.LengthUnit = lengthUnit;
                fetchedSettings.TemperatureUnit = temperatureUnit;
                fetchedSettings.IsUnitsReadFromConfigFile = isUnitsReadFromConfigFile;
                fetchedSettings.ConfigurationXmlFilePath = fileDestinationPath;

                settingsManager.SaveSettings(externalConnectivitySettings);
            }
        }

        // Disconnecting and then connecting makes the manager start again with the newly saved
        // settings and file.
        await machineManager.DisconnectAsync();
        await machineManager.ConnectAsync();
    }

    private void Cleanup()
    {
        // Only a temp file that still exists is deleted. The path is not cleared here.
        if (!string.IsNullOrEmpty(tempFilePath) && File.Exists(tempFilePath))
        {
            TryDeleteFile(tempFilePath);
        }

        CloseModal?.Invoke();
    }

    private bool TryGetConfigurationFromFile(string configFilePath)
    {
        // The null-conditional operators let this run even when the injected settings manager is
        // absent.
        var externalConnectivitySettings = settingsManager?.GetSettings<ExternalConnectivitySettings>();
        // When no manager is registered, the id stays Guid.Empty, and the lookup uses that value's
        // string form.
        var machineManagerInstanceId = Guid.Empty;
        if (MachineManagerCpc1Instance is not null)
            machineManagerInstanceId = MachineManagerCpc1Instance.Id;

        MachineManagerCpc1Settings? settings = null;
        if (externalConnectivitySettings?.ServiceConfigs.TryGetValue(machineManagerInstanceId.ToString(), out var serviceConfig) == true
            && serviceConfig.SpecificConfig is MachineManagerCpc1Settings existingSettings)
        {
            settings = existingSettings;
        }

        // A fresh settings object is used when no stored one matches, so the reader below always
        // receives a target.
        settings ??= new MachineManagerCpc1Settings();

        // The units and the flag are read back from settings after this call, so values the reader
        // places there take effect. Null units become the enum defaults.
        if (MachineManagerCpc1.TryReadConfigurationFromFile(configFilePath, out var configuration, settings))
        {
            lengthUnit = settings.LengthUnit.GetValueOrDefault();
            temperatureUnit = settings.TemperatureUnit.GetValueOrDefault();
            isUnitsReadFromConfigFile = settings.IsUnitsReadFromConfigFile ?? false;

            manufacturer = GetManufacturerNameFromConfiguration(configuration);
            modelNumber = configuration.MachineData?.ModelNumber ?? R["Common_NotSpecified"];

            AvailableActionChannels.Clear();
            // Channel indices come from the file's acknowledged-action configurations. When that
            // section is missing, the list ends up empty.
            AvailableActionChannels.AddRange(configuration.SignalLayout?
                .ToMachineAcknowledgedActionConfigurations?.Select(c => c.Index) ?? []);

            var currentChannelIndex = settings.ActionChannelIndex;

            // Keeps the stored channel when it is still offered and otherwise picks the first
            // offered one. For example, with channels [2, 5]: a stored 7 becomes 2, a null becomes
            // 2, and a 5 stays 5. With no channels, the stored value is kept unchanged.
            if (AvailableActionChannels.Count > 0)
            {
                if (currentChannelIndex is null || !AvailableActionChannels.Contains(currentChannelIndex.Value))
                {
                    currentChannelIndex = AvailableActionChannels.First();
                }
            }

            Model = new AdvancedSettingsModel()
            {
                ActionChannelIndex = currentChannelIndex,
                HostName = settings.HostName
            };

            // Requests a re-render through the base class helper without awaiting it, so the newly
            // loaded values appear in the form.
            InvokeAsyncWithCulture(StateHasChanged);

            return true;
        }

        return false;
    }

    private async Task LoadNewFile(InputFileChangeEventArgs e)
    {
        // The limit is in bytes. For example, a file of 64,001 bytes is rejected with a
        // notification before anything is written.
        const int maxSize = 64000; // 64KB
        _ = e.File.ContentType;
        var fileSize = e.File.Size;
        // Every import uses the same temp file name, and FileMode.Create below overwrites any
        // previous import.
        var tempFileName = "tmp_MachineConfig.xml";
        tempFilePath = storagePathProvider.GetTempPathForFile(tempFileName);

        if (fileSize > maxSize)
        {
            notification.Notify(this, R["AdvancedMachine_ImportConfiguration.Text"], R["Machine_Notification_InvalidConfiguration_Text"]);
            return;
        }

        await using (FileStream fs = new(tempFilePath, FileMode.Create))
        {
            // The same maximum is passed to the stream, which refuses to read past it as a second
            // bound on the size.
            await e.File.OpenReadStream(maxSize).CopyToAsync(fs);
        }

        // An unreadable file is reported, deleted and forgotten by clearing the path, so a later
        // save does not copy it.
        if (!TryGetConfigurationFromFile(tempFilePath))
        {
            notification.Notify(this, R["AdvancedMachine_ImportConfiguration.Text"], R["Machine_Notification_InvalidConfiguration_Text"]);
            TryDeleteFile(tempFilePath);
            tempFilePath = string.Empty;
        }
    }

    /// <summary>
    /// Prefers the manufacturer name from the instance's configuration, then the manufacturer
    /// source output, and finally the localized not-specified text.
    /// </summary>
    private string InitializeManufacturer()
    {
        //use ConfigurationManufacturerName if set
        if (!string.IsNullOrEmpty(MachineManagerCpc1Instance?.ConfigurationManufacturerName))
            return MachineManagerCpc1Instance.ConfigurationManufacturerName;

        //use Source if set, otherwise fall back to "Not specified".
        if (!string.IsNullOrEmpty(MachineManagerCpc1Instance?.ManufacturerSource.Output))
            return MachineManagerCpc1Instance.ManufacturerSource.Output;

        return R["Common_NotSpecified"];
    }

    /// <summary>
    /// Prefers an explicit manufacturer name in the file. Otherwise it resolves the manufacturer id
    /// through MachineToolMakers, and it falls back to the not-specified text when neither yields a
    /// name.
    /// </summary>
    private string GetManufacturerNameFromConfiguration(Machine.Specification.Cpc1.IMachineConfiguration? configuration)
    {
        if (!string.IsNullOrEmpty(configuration?.MachineData?.ManufacturerName))
            return configuration.MachineData.ManufacturerName;

        //try resolve via manufacturer id
        var companyName = MachineToolMakers.GetName(configuration?.MachineData?.ManufacturerId);
        if (!string.IsNullOrEmpty(companyName)) return companyName;

        return R["Common_NotSpecified"];
    }

    /// <summary>
    /// Deletion failures are swallowed, so cleanup never interrupts saving or cancelling. They are
    /// logged as a warning only when that level is enabled.
    /// </summary>
    private void TryDeleteFile(string fullPath)
    {
        try
        {
            File.Delete(fullPath);
        }
        catch (Exception ex)
        {
            if (Log.CheckLogLevel(LogLevel.Warning))
            {
                Log.Write(LogLevel.Warning, "Could not delete file: " + ex.Message);
            }
        }
    }
}
