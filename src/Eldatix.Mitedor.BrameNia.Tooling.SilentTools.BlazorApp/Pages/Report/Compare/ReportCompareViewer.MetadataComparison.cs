/*
 * Builds the metadata views of the compare viewer from the loaded data models. A fixed list of
 * field descriptors, each a key, a localized label and a getter returning display text, drives
 * both the per-model metadata sections and the cross-model comparison table. Empty means null,
 * whitespace or a placeholder such as "n/a", and fields that are empty in every relevant model are
 * hidden. Sections work on the active models: the selected ones in selection order, or all
 * non-null models when nothing is selected. The table uses only the selection and needs at least
 * two models.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.JSInterop;
using Eldatix.Mitedor.BrameNia.ClientBackend.Localization;
using Eldatix.Mitedor.BrameNia.Tooling.DataModel;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Report.OutlierDetection;
namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Report.Compare
{
    public partial class ReportCompareViewer : Blazor.Components.SubscribingComponent, IAsyncDisposable
    {
        const string graphId = "compareGraph";
        private const int DefaultSampleCount = 2000;
        /// <summary>
        /// Null until the script module is loaded; the handlers in the other parts check it before
        /// each call.
        /// </summary>
        private IJSObjectReference? _jsModule;
        private DotNetObjectReference<ReportCompareViewer>? _dotNetReference;
        private double _dataModelLoadingProgress = 0;
        private LengthUnit _lengthUnit;
        private TemperatureUnit _temperatureUnit;
        /// <summary>
        /// Set and cleared by the hover handlers; each change re-renders the component.
        /// </summary>
        private string? _hoveredDataModelId;
        private int? _hoveredColumnIndex; // Hovered column index for highlighting in compare view
        private bool _isMetadataExpanded = false;
        /// <summary>
        /// Used by RunClusteringAndDisplayAsync to cluster the models and find outlier ids.
        /// </summary>
        private readonly OutlierDetectionService _outlierDetectionService;
        private Progress<double> loadingProgress;
        /// <summary>
        /// Cleared together with the selection after an export.
        /// </summary>
        private string? _lastSelectedDataModelId;
        
        /// <summary>
        /// Sums days, hours, minutes, seconds and milliseconds into milliseconds; a null interval
        /// gives null through lifted arithmetic. Example: 1 day, 2 hours, 3 s and 4 ms give
        /// 86,400,000 + 7,200,000 + 3,000 + 4 = 93,603,004.
        /// </summary>
        private long? GetTotalMillisecondsFromTimespan(TimeSpan? interval)
        {
            return interval?.Days * 24 * 60 * 60 * 1000 + // Days to milliseconds
                   interval?.Hours * 60 * 60 * 1000 +     // Hours to milliseconds  
                   interval?.Minutes * 60 * 1000 +         // Minutes to milliseconds
                   interval?.Seconds * 1000 +              // Seconds to milliseconds
                   interval?.Milliseconds;                 // Add existing milliseconds
        }
        
        /// <summary>
        /// Compare-only formatting helpers. These do not change shared data models.
        /// </summary>
        private static string Normalize(string? s) => string.IsNullOrWhiteSpace(s) ? string.Empty : s!.Trim();
        /// <summary>
        /// After trimming, "n/a", "na" and "not available" count as empty, matched
        /// case-insensitively. For example " N/A " is empty, while "0" is a value.
        /// </summary>
        private static bool IsEmptyValue(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return true;
                
            var trimmed = value.Trim();
            // treat common placeholders as empty for filtering
            return trimmed.Equals("n/a", StringComparison.OrdinalIgnoreCase)
                   || trimmed.Equals("na", StringComparison.OrdinalIgnoreCase)
                   || trimmed.Equals("not available", StringComparison.OrdinalIgnoreCase)
                   || trimmed.Length == 0;
        }

        /// <summary>
        /// Gets all unique static metadata fields across all models for comparison table.
        /// </summary>
        private IEnumerable<(string Category, string Label, Func<BrameNiaDataModel, string> Getter)> GetStaticFieldDescriptors()
        {
            // The key prefix (Process., Tool., System., Model.) picks the section in
            // BuildSingleModelSections, and the same keys name the display fields. Labels are
            // looked up through R on each enumeration, and every getter returns formatted text.
            yield return ("Process.StartTime", R["StartTime"], m => FormatDateTime(m.Process?.StartTime));
            yield return ("Process.EndTime", R["EndTime"], m => FormatDateTime(m.Process?.EndTime));
            yield return ("Process.Duration",R["Metadata_Duration"],  m => FormatDuration(m.Process?.StartTime, m.Process?.EndTime));
            yield return ("Process.PartNumber", R["Metadata_PartNumber"], m => FormatOrNA(m.Process?.PartNumber));
            yield return ("Process.OperationId", R["Metadata_OperationIdLabel"], m => FormatOrNA(m.Process?.OperationId));
            yield return ("Process.BatchNumber", R["Metadata_BatchNo"], m => FormatOrNA(m.Process?.BatchNumber));
            yield return ("Process.SubOperationNumber", R["SubOperationNumber"], m => FormatOrNA(m.Process?.SubOperationNumber));
            yield return ("Process.InsertCode", R["Metadata_InsertLabel"], m => FormatOrNA(m.Process?.InsertCode));
            yield return ("Process.ProgramName", R["Metadata_ProgramNameLabel"], m => FormatOrNA(m.Process?.ProgramName));
            yield return ("Process.Company", R["Common_Company"],m => FormatOrNA(m.Process?.Company));
            yield return ("Process.Location", R["Metadata_Location"], m => FormatOrNA(m.Process?.Location));
            yield return ("Process.MachineNumber",  R["Metadata_MachineNumber"], m => FormatOrNA(m.Process?.MachineNumber));
            yield return ("Process.MachineName", R["Metadata_MachineName"], m => FormatOrNA(m.Process?.MachineName));
            yield return ("Process.Material", R["Metadata_MaterialLabel"], m => FormatOrNA(m.Process?.Material));
            yield return ("Process.CuttingSpeed", R["Metadata_CuttingSpeedLabel"], m => FormatOrNA(m.Process?.CuttingSpeed));
            yield return ("Process.Feed", R["Metadata_FeedLabel"], m => FormatOrNA(m.Process?.Feed));
            yield return ("Process.CuttingDepth", R["Metadata_CuttingDepthLabel"], m => FormatOrNA(m.Process?.CuttingDepth));
            yield return ("Process.CutLength", R["CutLength"], m => FormatOrNA(m.Process?.CutLength));
            yield return ("Process.ComponentName", R["Metadata_ComponentName"], m => FormatOrNA(m.Process?.ComponentName));
            yield return ("Process.CuttingHead", R["Metadata_CuttingHeadLabel"], m => FormatOrNA(m.Process?.CuttingHead));
            yield return ("Process.Comment", R["Metadata_CommentLabel"],m => FormatOrNA(m.Process?.Comment));
            
            yield return ("Tool.ToolName", R["ToolName"],  m => FormatOrNA( m.Tool?.ToolName));
            yield return ("Tool.SerialNumber", R["SerialNumber"], m => FormatOrNA(m.Tool?.SerialNumber));
            
            yield return ("System.SoftwareVersionString", R["SoftwareVersionString"], m => FormatOrNA(m.System?.SoftwareVersionString));
            yield return ("System.DeviceName", R["Metadata_DeviceName"], m => FormatOrNA(m.System?.DeviceName));
            
            yield return ("Model.Name", R["Name"], m => FormatOrNA(m?.Name));
            yield return ("Model.Description", R["Metadata_Description"], m => FormatOrNA(m?.Description));
            yield return ("Model.Version", R["Metadata_Version"],  m => FormatOrNA(m?.Version));
            yield return ("Model.CreationTime", R["Metadata_CreationTime"], m => FormatDateTime( m?.CreationTime));
        }

        /// <summary>
        /// Returns currently active models based on selection; if nothing selected, returns all.
        /// Safely filters out null models.
        /// </summary>
        private IEnumerable<BrameNiaDataModel> GetActiveModels()
        {
            // Models come in selection order; selected ids with no loaded model are skipped.
            if (_selectedDataModelIds.Any()) {
                foreach (var id in _selectedDataModelIds) {
                    var m = GetDataModelById(id);
                    if (m != null)
                        yield return m;
                }
            } else {
                // fallback: all models (except possible nulls)
                foreach (var m in DataModels) 
                {
                    if (m != null)
                        yield return m;
                }
            }
        }

        /// <summary>
        /// Builds per-section metadata for a single model (no diffs):
        /// Process, Tool, System (metadata cards), and Custom fields.
        /// Custom fields exclude rows where ALL active models are empty/NA.
        /// </summary>
        private MetaSections BuildSingleModelSections(BrameNiaDataModel m)
        {
            var proc = new List<MetaItem>();
            var tool = new List<MetaItem>();
            var sys  = new List<MetaItem>();
            var aMod = new List<MetaItem>();
            var custom = new List<MetaItem>();

            var active = GetActiveModels().ToList();

            // --- Built-in metadata (hide if all active empty) ---
            foreach (var (category, label, getter) in GetStaticFieldDescriptors())
            {
                // A built-in field is listed for m only when some active model has a value and m
                // has one too. Example: Material "Steel" in another model but empty in m means no
                // Material row for m.
                var anyHas = active.Any(x => !IsEmptyValue(getter(x)));
                if (!anyHas) continue;

                var value = getter(m);
                if (IsEmptyValue(value)) continue;

                // Model.* fields go to the fourth list, which is passed to MetaSections after
                // System.
                if (category.StartsWith("Process."))
                    proc.Add(new MetaItem(label, value));
                else if (category.StartsWith("Tool."))
                    tool.Add(new MetaItem(label, value));
                else if (category.StartsWith("System."))
                    sys.Add(new MetaItem(label, value));
                else if (category.StartsWith("Model."))
                    aMod.Add(new MetaItem(label, value));
            }

            // --- Custom metadata keys with a value in any active model ---
            var customKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var mm in active)
            {
                if (mm.Process?.CustomFields != null)
                {
                    foreach (var key in mm.Process.CustomFields.Keys)
                    {
                        // A key is kept when any active model has a non-empty formatted value for
                        // it; a key empty in all active models is dropped.
                        if (active.Any(x => x.Process?.CustomFields != null
                                            && x.Process.CustomFields.TryGetValue(key, out var otherVal)
                                            && !IsEmptyValue(FormatOrNA(otherVal))))
                            customKeys.Add(key);
                    }
                }
            }

            if (m.Process?.CustomFields != null && customKeys.Count > 0)
            {
                // Items follow the set's enumeration order, and the lookup in m uses the spelling
                // kept in the set.
                foreach (var key in customKeys)
                {
                    if (!m.Process.CustomFields.TryGetValue(key, out var valObj))
                        continue;

                    var value = FormatOrNA(valObj);
                    if (IsEmptyValue(value))
                        continue;

                    custom.Add(new MetaItem(key, value));
                }
            }

            // The argument order is Process, Tool, System, Model, Custom.
            return new MetaSections(proc, tool, sys, aMod, custom);
        }
        
         /// <summary>
        /// Build a single comparison table across all selected models: one Value column per model.
        /// Rows are included only if at least two distinct values are present across the selected models.
        /// Missing values render as "N/A".
        /// </summary>
        private ComparisonTable BuildComparisonTable()
        {
            var table = new ComparisonTable();
            // Headers follow selection order. With fewer than two resolvable models, an empty
            // table is returned.
            var selectedModelIds = _selectedDataModelIds.ToList();
            var activeModels = selectedModelIds
                .Select(id => GetDataModelById(id))
                .Where(m => m != null)
                .Cast<BrameNiaDataModel>()
                .ToList();

            if (activeModels.Count < 2)
                return table;

            // Headers for each selected model
            foreach (var id in selectedModelIds) {
                var m = GetDataModelById(id);
                if (m != null) {
                    table.Headers.Add(new ComparisonHeader { Id = id, Name = GetDataModelDisplayName(m) });
                }
            }

            // Static fields
            var staticDescriptors = GetStaticFieldDescriptors().ToList();

            // Custom keys across active models
            var customKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var mm in activeModels)
            {
                if (mm.Process?.CustomFields != null)
                {
                    // Custom keys are prefixed "Custom." and kept case-insensitively, so the first
                    // spelling seen wins. Every key is collected here; rows are filtered below.
                    foreach (var key in mm.Process.CustomFields.Keys)
                        customKeys.Add("Custom." + key);
                }
            }

            // Static rows
            foreach (var (category, label, getter) in staticDescriptors)
            {
                var normalizedByModel = new Dictionary<string, string>();
                var hasAnyRawValue = false;

                foreach (var header in table.Headers)
                {
                    // Each header is matched to its model by the id string.
                    var model = activeModels.FirstOrDefault(x => x.Id.ToString() == header.Id);
                    var rawGetterValue = model != null ? getter(model) : null;

                    var normalized = Normalize(rawGetterValue);
                    // Blank values become "N/A", so a missing value still forms a column entry.
                    normalizedByModel[header.Id] = string.IsNullOrWhiteSpace(normalized) ? "N/A" : normalized;

                    if (!IsEmptyValue(rawGetterValue))
                        hasAnyRawValue = true;
                }

                // Values are compared case-insensitively. Example: "Steel", " steel " and null
                // normalize to "Steel", "steel" and "N/A", which gives two distinct values and a
                // visible row. "n/a" also counts the same as "N/A", and a field that is "Steel"
                // everywhere gives one value and is hidden.
                var distinctCount = new HashSet<string>(
                    normalizedByModel.Values, StringComparer.OrdinalIgnoreCase).Count;

                // Show only when at least one model has a non-empty raw value
                // and there are at least two distinct normalized values.
                if (hasAnyRawValue && distinctCount > 1)
                {
                    table.Rows.Add(new ComparisonRow { Label = label, Values = normalizedByModel });
                }
            }

            // Custom rows
            foreach (var key in customKeys)
            {
                // Stripping the prefix gives back the key used both for the lookup and for the row
                // label.
                var displayLabel = key.Substring("Custom.".Length);
                var normalizedByModel = new Dictionary<string, string>();
                var hasAnyRawValue = false;

                foreach (var header in table.Headers)
                {
                    var model = activeModels.FirstOrDefault(x => x.Id.ToString() == header.Id);

                    string? rawCustomValue = null;
                    if (model?.Process?.CustomFields != null &&
                        model.Process.CustomFields.TryGetValue(displayLabel, out var valObj))
                    {
                        rawCustomValue = FormatOrNA(valObj);
                    }

                    var normalized = Normalize(rawCustomValue);
                    normalizedByModel[header.Id] = string.IsNullOrWhiteSpace(normalized) ? "N/A" : normalized;

                    if (!IsEmptyValue(rawCustomValue))
                        hasAnyRawValue = true;
                }

                var distinctCount = new HashSet<string>(
                    normalizedByModel.Values, StringComparer.OrdinalIgnoreCase).Count;

                // Show only when at least one model has a non-empty raw value
                // and there are at least two distinct normalized values.
                if (hasAnyRawValue && distinctCount > 1)
                {
                    table.Rows.Add(new ComparisonRow { Label = displayLabel, Values = normalizedByModel });
                }
            }

            return table;
        }
    }
}
