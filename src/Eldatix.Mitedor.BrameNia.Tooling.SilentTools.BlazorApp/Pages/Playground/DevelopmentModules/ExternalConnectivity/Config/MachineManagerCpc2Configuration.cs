/*
 * Renders an editor for a CPC2 machine manager service and fills its settings model from a CPC2
 * XML configuration file. There are two ways in: on initialization, a configuration path already
 * stored in Settings is read. A user can also upload a file, which is copied to a fixed temp file
 * first. Each read goes through TryGetConfigurationFromFile. That method takes the Cpc2Settings
 * stored for this service, reads the file, and copies the manufacturer, model number and channel
 * indices into Settings before asking for a re-render. Only a successful upload records the file
 * name and the temp path, and tells the EditContext that the temp path changed.
 */
namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground.DevelopmentModules.ExternalConnectivity.Config
{
    using System;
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
    using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity;
    using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Cpc2;
    using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Configuration;
    using Eldatix.Mitedor.BrameNia.ClientBackend.MachineIntegration;
    using Eldatix.Mitedor.BrameNia.ClientBackend.Notifications;
    using Eldatix.Mitedor.BrameNia.Machine.Specification.Cpc2;
    using Eldatix.Mitedor.Common;
    using Eldatix.Mitedor.Common.Logging;

    public class MachineManagerCpc2Configuration : GenericServiceConfig<MachineManagerCpc2, MachineManagerCpc2ConfigModel>
    {
        /// <summary>
        /// Shown next to the import button. It stays null, so nothing is rendered, until an
        /// uploaded file has been read successfully.
        /// </summary>
        private string importedFileName;

        /// <summary>
        /// Resolved with the key "Scoped". It carries the notifications for an oversized or
        /// unreadable import.
        /// </summary>
        [Inject(Key = "Scoped")]
        public required INotificationService ScopedNotificationService { get; set; }

        [Inject]
        public required IStoragePathProvider StoragePathProvider { get; set; }

        [Inject]
        private NavigationManager navMan { get; set; }

        [Inject]
        public required ISettingsManager SettingsManager { get; set; }

        protected override void OnInitialized()
        {
            base.OnInitialized();

            // The result is ignored here, so a stored path that cannot be read leaves the editor
            // fields as they were.
            if (this.Settings.ConfigurationXmlFilePath != null)
            {
                this.TryGetConfigurationFromFile(this.Settings.ConfigurationXmlFilePath);
            }
        }

        /// <summary>
        /// The sequence numbers are constants in source order because Blazor uses them to diff
        /// renders. New nodes need fresh numbers rather than renumbering or reusing existing ones.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "w-100 d-flex");

            builder.OpenComponent<Button>(2);
            builder.AddComponentParameter(3, "Icon", "edit");
            // Navigates within the app (no forced reload) and adds a history entry rather than
            // replacing the current one.
            builder.AddComponentParameter(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => this.navMan.NavigateTo("/machineconfigurator", false, false)));
            builder.AddAttribute(5, "ChildContent", (RenderFragment)(childBuilder => childBuilder.AddContent(6, "Edit Config")));
            builder.CloseComponent();
            builder.AddMarkupContent(7, "\r\n    ");

            // This label is the visible import button. Its "for" matches the id of the hidden
            // InputFile below, so clicking it opens the file picker.
            builder.OpenElement(8, "label");
            builder.AddAttribute(9, "for", "config-file");
            builder.AddAttribute(10, "class", "ms-2 btn btn-secondary d-inline-flex justify-content-center align-content-between w-fit-content");
            builder.AddMarkupContent(11, "<span class=\"material-icons me-2\">\r\n            import\r\n        </span>\r\n        ");
            builder.OpenElement(12, "span");
            builder.AddContent(13, (string)this.R["AdvancedMachine_ImportConfiguration.Text"]);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(14, "\r\n    ");

            builder.OpenComponent<InputFile>(15);
            builder.AddComponentParameter(16, "id", "config-file");
            builder.AddComponentParameter(17, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, this.LoadNewFileAsync));
            builder.AddComponentParameter(18, "accept", ".xml");
            builder.AddComponentParameter(19, "hidden", true);
            builder.CloseComponent();
            builder.AddMarkupContent(20, "\r\n    ");

            builder.OpenElement(21, "span");
            builder.AddAttribute(22, "class", "ms-3 align-self-center");
            builder.AddContent(23, this.importedFileName);
            builder.CloseElement();

            builder.CloseElement();
            builder.AddMarkupContent(24, "\r\n\r\n");
            builder.AddMarkupContent(25, "<label for=\"hostName\" class=\"form-label text-muted mt-3\">Host name</label>\r\n");

            builder.OpenComponent<InputText>(26);
            builder.AddComponentParameter(27, "id", "hostName");
            builder.AddComponentParameter(28, "class", "form-control");
            builder.AddComponentParameter(29, "Value", this.Settings.HostName);
            // The value is bound by hand: ValueChanged writes the typed text straight into
            // Settings.HostName.
            builder.AddComponentParameter(30, "ValueChanged", EventCallback.Factory.Create<string>(this, value => this.Settings.HostName = value));
            // ValueExpression identifies the HostName field to the EditContext, which the
            // ValidationMessage below relies on to show its messages.
            builder.AddComponentParameter(31, "ValueExpression", (Expression<Func<string>>)(() => this.Settings.HostName));
            builder.CloseComponent();
            builder.AddMarkupContent(32, "\r\n");

            builder.OpenComponent<ValidationMessage<string>>(33);
            builder.AddComponentParameter(34, "For", (Expression<Func<string>>)(() => this.Settings.HostName));
            builder.AddComponentParameter(35, "class", "invalid-feedback");
            builder.CloseComponent();
        }

        private async Task LoadNewFileAsync(InputFileChangeEventArgs eventArgs)
        {
            // Sizes are in bytes. A file of exactly 64000 bytes is accepted and one of 64001 is
            // rejected with a notification. The same limit is passed to OpenReadStream.
            const int MaxFileSize = 64000;

            long fileSize = eventArgs.File.Size;

            // The name is fixed, so each upload overwrites the previous temp file through
            // FileMode.Create.
            string tempFileName = "tmp_MachineConfig.xml";

            string tempPathForFile = this.StoragePathProvider.GetTempPathForFile(tempFileName);

            if (fileSize > MaxFileSize)
            {
                this.ScopedNotificationService.Notify(
                    this,
                    this.R["AdvancedMachine_ImportConfiguration.Text"],
                    this.R["Machine_Notification_InvalidConfiguration_Text"],
                    null,
                    NotificationPriority.Info);

                return;
            }

            // The stream is disposed before the file is parsed, so the copied data is written out
            // and the file is closed first.
            using (var tempFile = new FileStream(tempPathForFile, FileMode.Create))
            {
                await eventArgs.File.OpenReadStream(MaxFileSize).CopyToAsync(tempFile);
            }

            // On failure Settings is not touched. The temp file is deleted, and a failed delete is
            // only logged so the handler still returns normally.
            if (!this.TryGetConfigurationFromFile(tempPathForFile))
            {
                this.ScopedNotificationService.Notify(
                    this,
                    this.R["AdvancedMachine_ImportConfiguration.Text"],
                    this.R["Machine_Notification_InvalidConfiguration_Text"],
                    null,
                    NotificationPriority.Info);

                try
                {
                    File.Delete(tempPathForFile);
                }
                catch (Exception deleteException)
                {
                    if (Log.CheckLogLevel(LogLevel.Error))
                    {
                        Log.Write(LogLevel.Error, $"Could not delete file: {deleteException.Message}");
                    }
                }

                return;
            }

            // Reached only after a successful read. The field notification lets validation and
            // change tracking see the new temp path; without an EditContext the notification is
            // skipped.
            this.importedFileName = eventArgs.File.Name;
            this.Settings.TempConfigurationXmlFilePath = tempPathForFile;
            this.EditContext?.NotifyFieldChanged(this.EditContext.Field(nameof(MachineManagerCpc2ConfigModel.TempConfigurationXmlFilePath)));
        }

        /// <summary>
        /// Returns true only if three things hold: this service has an entry in
        /// ExternalConnectivitySettings under its Id string, that entry's SpecificConfig is a
        /// Cpc2Settings, and the file reads successfully. Any other case returns false and leaves
        /// Settings unchanged.
        /// </summary>
        private bool TryGetConfigurationFromFile(string configFilePath)
        {
            if (Log.CheckLogLevel(LogLevel.Debug))
            {
                Log.Write(LogLevel.Debug, "Trying to get CPC2 configuration from file \"{0}\"", configFilePath);
            }

            var settings = this.SettingsManager.GetSettings<ExternalConnectivitySettings>();

            if (settings.ServiceConfigs.TryGetValue(this.ExternalService.Id.ToString(), out var serviceConfig))
            {
                // A missing SpecificConfig is replaced with a new Cpc2Settings so the type check
                // below can pass. A SpecificConfig of any other type makes the method return
                // false.
                serviceConfig.SpecificConfig ??= new Cpc2Settings();

                if (serviceConfig.SpecificConfig is Cpc2Settings cpc2Settings)
                {
                    if (MachineManagerCpc2.TryReadConfigurationFromFile(configFilePath, out var loadedConfiguration, cpc2Settings))
                    {
                        // We should have a good CPC2 configuration; fill in the configuration editor with proper values.
                        this.Settings.Manufacturer = this.GetManufacturerNameFromConfiguration(loadedConfiguration);
                        // Falls back to the localized "not specified" text when the metadata or
                        // its model number is null.
                        this.Settings.ModelNumber = loadedConfiguration.MachineMetaData?.ModelNumber ?? this.R["Common_NotSpecified"];
                        this.Settings.AvailableChannels.Clear();
                        // The existing list is cleared first so channels from an earlier file do
                        // not linger. A null layout or channel list leaves it empty.
                        this.Settings.AvailableChannels.AddRange(loadedConfiguration.SignalLayout?.MachineChannelConfigurations?.Select(c => c.Index) ?? []);

                        // Not awaited; it only queues a re-render so the newly filled fields show.
                        this.InvokeAsyncWithCulture(this.StateHasChanged);

                        return true;
                    }
                }
            }

            return false;
        }
        
        /// <summary>
        /// Tries three sources in order. First a non-empty ManufacturerName from the metadata. Next
        /// the name MachineToolMakers gives for ManufacturerId. Last the localized "not specified"
        /// text.
        /// </summary>
        private string GetManufacturerNameFromConfiguration(IMachineConfigurationCpc2 configuration)
        {
            if (!string.IsNullOrEmpty(configuration?.MachineMetaData?.ManufacturerName))
            {
                return configuration.MachineMetaData.ManufacturerName;
            }

            ushort? manufacturerIdAsNumber = configuration?.MachineMetaData?.ManufacturerId;
            // The id may be null when the configuration or its metadata is missing, and it is
            // passed on as it is.
            string manufacturerIdAsString = MachineToolMakers.GetName(manufacturerIdAsNumber);

            if (!string.IsNullOrEmpty(manufacturerIdAsString))
            {
                return manufacturerIdAsString;
            }

            // Couldn't match the number from the config file to anything we know.
            return this.R["Common_NotSpecified"];
        }
    }
}
