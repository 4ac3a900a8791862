/*
 * Blazor form logic that lets the user assign CNC tool ids to the visible tools of two backends
 * and toggle auto-connect. Each time parameters are set, it reloads the auto-connect flag and
 * rebuilds the tool list. Every field change re-runs validation, which flags ids shared between
 * tools or repeated within one tool and records their positions in each model's InvalidIndex.
 * SaveChanges writes the ids back to each tool's information, upserts it, persists the flag and
 * then raises FormFinished.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Configuration;
using Eldatix.Mitedor.BrameNia.ClientBackend.SilentTools;
using Eldatix.Mitedor.BrameNia.ClientBackend.Jalvono;
using Eldatix.Mitedor.BrameNia.Tooling;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.MachineIntegration.Models;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.MachineIntegration
{
    public partial class AutoConnectForm
    {
        [Inject]
        private ISettingsManager settingsManager { get; set; }

        [Inject]
        private IJalvonoBackend jalvonoBackend { get; set; }

        [Inject]
        private ISilentToolsBackend stBackend { get; set; }

        [Parameter]
        public Action FormFinished { get; set; }

        private Microsoft.AspNetCore.Components.Forms.ValidationMessageStore? messageStore;
        private Microsoft.AspNetCore.Components.Forms.EditContext? editContext;
        private bool isRemoveShown = false;
        private bool IsAutoConnectEnabled { get; set; }

        private List<ToolModel> ToolModels = new List<ToolModel>();

        protected override void OnInitialized()
        {
            base.OnInitialized();
            editContext = new Microsoft.AspNetCore.Components.Forms.EditContext(ToolModels);
            // Any edit re-validates every tool, because adding or removing an id in one tool can
            // create or clear a conflict in another.
            editContext.OnFieldChanged += FieldChanged!;
            editContext.OnValidationRequested += HandleValidationRequested!;
            messageStore = new Microsoft.AspNetCore.Components.Forms.ValidationMessageStore(editContext!);
        }

        protected override async Task OnParametersSetAsync()
        {
            // This runs on every parameter set, so any unsaved toggle state and id edits are
            // replaced by the stored values and a freshly built list.
            IsAutoConnectEnabled = settingsManager!.GetSettings<ExternalConnectivitySettings>().IsAutoConnectEnabled;
            GetToolsList();
            await base.OnParametersSetAsync();
        }

        private void RemoveElementAt(ToolModel model, int index)
        {
            model.CncToolIds.RemoveAt(index);
            // Raising the change runs FieldChanged and then validation, so removing a duplicate
            // clears its error at once.
            editContext?.NotifyFieldChanged(new FieldIdentifier(model, nameof(ToolModel.CncToolIds)));
        }

        private void SaveChanges()
        {
            // Every listed tool is upserted, whether or not its ids changed.
            foreach(var tool in ToolModels)
            {
                // The ids are set on the information object before the upsert so that the stored
                // record carries the edits.
                tool.Tool.Information.CncToolIds = tool.CncToolIds;
                stBackend.ToolInformationDatabaseService.Upsert(tool.Tool.Information);
            }

            var saveSetting = settingsManager.GetSettings<ExternalConnectivitySettings>();
            saveSetting.IsAutoConnectEnabled = IsAutoConnectEnabled;

            settingsManager.SaveSettings(saveSetting);

            FormFinished?.Invoke();
        }

        private void GetToolsList()
        {
            // A tool is kept when IsHidden is false, or when IsHidden is null and it has either
            // connected before or been seen within the last 15 minutes. IsHidden true always
            // excludes it. Most recently connected tools come first, and tools that never
            // connected sort last.
            ToolModels = [
                .. stBackend.Tools
                .Where(tr => (tr.Information.IsHidden == false
                        || (tr.Information.IsHidden == null && tr.Information.LastConnected != null)
                        || (tr.Information.IsHidden == null && tr.Information.LastSeen != null && (DateTime.Now - tr.Information.LastSeen) < TimeSpan.FromMinutes(15))))
                .OrderByDescending(tr => tr.Information.LastConnected).Select(t => new ToolModel(t))];

            // The second backend is filtered and sorted on its own with the same rule, then
            // appended, so the first backend's tools always come first.
            List<ToolModel> sToolModels = [
                .. jalvonoBackend.Tools
                .Where(tr => (tr.Information.IsHidden == false
                        || (tr.Information.IsHidden == null && tr.Information.LastConnected != null)
                        || (tr.Information.IsHidden == null && tr.Information.LastSeen != null && (DateTime.Now - tr.Information.LastSeen) < TimeSpan.FromMinutes(15))))
                .OrderByDescending(tr => tr.Information.LastConnected).Select(t => new ToolModel(t))];

            ToolModels.AddRange(sToolModels);
        }

        private void FieldChanged(object sender, FieldChangedEventArgs args)
        {
            editContext?.Validate();
        }

        private void HandleValidationRequested(object sender, ValidationRequestedEventArgs args)
        {
            foreach (var tool in ToolModels)
            {
                // The identifier is per model and matches the one RemoveElementAt notifies, so
                // messages attach to the right tool.
                FieldIdentifier id = new FieldIdentifier(tool, nameof(tool.CncToolIds));
                // Old messages and indexes are cleared first so that resolved conflicts stop
                // showing.
                messageStore?.Clear(id);
                tool.InvalidIndex.Clear();

                if (tool.CncToolIds.Count > 0)
                {
                    // For example, with A holding [3,5] and B holding [5], both get the message,
                    // and A's InvalidIndex becomes [1] while B's becomes [0].
                    if (ToolModels.Any(m => m.Id != tool.Id && m.CncToolIds.Intersect(tool.CncToolIds).Any())
                        || tool.CncToolIds.Count != tool.CncToolIds.Distinct().Count())
                    {
                        messageStore?.Add(id, R["AutoConnect_Duplicate_CncId"]);
                        
                        //check across tools
                        if (ToolModels.Any(m => m.Id != tool.Id && m.CncToolIds.Intersect(tool.CncToolIds).Any()))
                        {
                            var others = ToolModels.Where(m => m.Id != tool.Id).SelectMany(m => m.CncToolIds);
                            var sharedValues = tool.CncToolIds.Intersect(others).ToList();

                            // Every position holding a shared value is marked, not only the first.
                            var indexes = tool.CncToolIds.Select((x, i) => new { Value = x, Index = i })
                                        .Where(x => sharedValues.Contains(x.Value))
                                        .Select(x => x.Index);
                            tool.InvalidIndex.AddRange(indexes);
                        }
                        //check duplicate values in one tool                       
                        if (tool.CncToolIds.Count != tool.CncToolIds.Distinct().Count())
                        {
                            // For C holding [7,2,7], the value 7 repeats, so indexes 0 and 2 are
                            // added.
                            var dupValues = tool.CncToolIds.GroupBy(i => i).Where(g => g.Count() > 1).Select(g => g.Key);
                            var indexes = tool.CncToolIds.Select((x, i) => new { Value = x, Index = i })
                                                        .Where(x => dupValues.Contains(x.Value))
                                                        .Select(x => x.Index);
                            tool.InvalidIndex.AddRange(indexes);
                        }
                    }                   
                }                
            }
        }
    }
}
