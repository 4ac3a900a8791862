/*
 * Edits a CPC2 machine configuration that is held by a shared configuration service, which the
 * page reads again after each change. On initialization the page takes the service's current
 * configuration, or loads one and stores it back on the service. Buttons export the configuration
 * to XML, import it from one XML file, or start a new one. Another button builds read-buffer and
 * write-buffer signal overviews and shows them in a modal. The Excel export writes those cached
 * overviews as two sheets into a tmp folder, then passes the file to the export provider.
 */
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Cpc2;
using Eldatix.Mitedor.BrameNia.Machine.Data.Cpc2;
using Eldatix.Mitedor.BrameNia.Machine.Specification;
using Eldatix.Mitedor.BrameNia.Machine.Specification.Cpc2;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Data;
using Eldatix.Mitedor.Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground.DevelopmentModules.MachineConfigurator;

[Microsoft.AspNetCore.Components.Route("/machineconfigurator")]
public partial class MachineConfiguratorPage : Microsoft.AspNetCore.Components.ComponentBase
{
    [Microsoft.AspNetCore.Components.Inject]
    public required IExportFileProvider FileProvider { get; set; }

    [Microsoft.AspNetCore.Components.Inject]
    public required IImportFileProvider fileImporter { get; set; }

    [Microsoft.AspNetCore.Components.Inject]
    public required IStoragePathProvider StoragePathProvider { get; set; }

    [Microsoft.AspNetCore.Components.Inject]
    public required Cpc2ConfigurationService configurationService { get; set; }

    private MachineConfigurationCpc2 configuration { get; set; }

    protected override void OnInitialized()
    {
        base.OnInitialized();
        configuration = configurationService.CurrentConfiguration;
        // A configuration already on the service is reused. Only when none is set is one fetched
        // and assigned back, so the service and the page share the same instance.
        if (configuration == null)
        {
            configuration = (MachineConfigurationCpc2) configurationService.GetCurrentCpc2Configuration();
            configurationService.CurrentConfiguration = configuration;
        }
    }

    private void ExecuteExportToXml(Microsoft.AspNetCore.Components.Web.MouseEventArgs args)
    {
        configurationService.ExecuteExportToXml(StoragePathProvider, FileProvider);
    }

    private async Task ImportXml(Microsoft.AspNetCore.Components.Web.MouseEventArgs args)
    {
        var files = await fileImporter.ImportFilesAsNamedStreamsAsync(["*.xml"]);
        // If no file or several files are chosen, the import ends with nothing changed.
        if (files.Count() != 1)
        {
            return;
        }

        var file = files.First();
        // The page field is reread only when the import succeeds. On failure the previous
        // configuration stays.
        if (configurationService.TryImportXml(file.Value))
        {
            configuration = configurationService.CurrentConfiguration;
        }
    }

    private void NewConfig()
    {
        configurationService.NewConfiguration();
        // NewConfiguration replaces the service's configuration, so the field must be reread to
        // point at the new one.
        configuration = configurationService.CurrentConfiguration;
    }

    private List<Cpc2SignalSummary>? writeBufferSpec = null;
    private List<Cpc2SignalSummary>? readBufferSpec = null;
    private Eldatix.Mitedor.BrameNia.Blazor.Components.Modal.ModalGeneric signals;
    private void GetOverview()
    {
        // These lists are snapshots used by the Excel export. Later edits are not exported until
        // this overview is built again.
        writeBufferSpec = MachineConfigurationCpc2.GetWriteBufferOverview(configuration);
        readBufferSpec = MachineConfigurationCpc2.GetReadBufferOverview(configuration);
        signals?.Activate();
    }

    private async void ExportExcel()
    {
        await Task.Run(() => ExportExcelAsync());
    }

    private async Task ExportExcelAsync()
    {
        // The export needs GetOverview to have filled both lists first. Otherwise it writes
        // nothing.
        if (writeBufferSpec == null || readBufferSpec == null)
        {
            return;
        }
        string fileName = $"BrameNiaConnected_Signals_{configuration.MachineMetaData.ManufacturerName}_{DateTime.Now.ToString("yyyyMMdd-HHmmss")}", 
            folder = StoragePathProvider.GetFolderPath(StoragePathProvider.BasePath, "tmp");
        // CheckFilename may change fileName through ref. A false result stops the export before
        // any file is created.
        if (!SheetML.CheckFilename(folder, ref fileName))
        {
            return;
        }
        SpreadSheet spreadSheet = new(Path.Combine(folder, fileName));
        spreadSheet.InsertListToNewSheet(readBufferSpec, "FromMachine");
        spreadSheet.InsertListToNewSheet(writeBufferSpec, "ToMachine");
        // The spreadsheet is closed before its path goes to the export provider, so the file has
        // been fully written.
        spreadSheet.Close();
        await FileProvider.ExportFileAsync(Path.Combine(folder, fileName));
    }
}
