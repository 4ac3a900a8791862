/*
 * Lets a user add key/value custom fields to the process metadata of the edited data model, then
 * save that model. OnParametersSet binds an EditContext and a validation message store to the
 * metadata. InsertRow uses that store to flag blank or duplicate keys. SaveAsync writes the model
 * and reports completion through Done, and Dispose detaches the validation handler.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Eldatix.Mitedor.Common.Localization;
using Eldatix.Mitedor.BrameNia.ClientBackend.ProcessMetadata;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Input;
using Eldatix.Mitedor.BrameNia.ClientBackend.Recording;
using Eldatix.Mitedor.BrameNia.Tooling.DataModel;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Process;

#pragma warning disable BL0007
public partial class MetadataCustomFields : IDisposable
{
	[Parameter] public BrameNiaDataModel? EditDataModel { get; set; }
	[Parameter] public EventCallback<bool> Done { get; set; }

	[Inject] private IRecordDatabase RecordDatabase { get; set; } = default!;
	[Inject] private ILocalizer R { get; set; } = default!;
	[Inject] private ProcessMetadataService MetadataSercice { get; set; } = default!;
	private ProcessMetadata metaData = default!;

	private EditContext presetEditContext = default!;
	private ValidationMessageStore messageStore = default!;

	private string newKey = default!;
	private string newValue = default!;
	private bool isAdding = false;



	/// <summary>
	/// Works in two steps: the first call only opens the input row, and later calls validate newKey
	/// and add the pair. The row resets only on success, so the typed text stays after an error.
	/// </summary>
	private void InsertRow()
	{
		if (!isAdding)
		{
			isAdding = true;
			return;
		}
		// Drops the message from the previous attempt before validating again.
		messageStore?.Clear();

		if (string.IsNullOrWhiteSpace(newKey))
		{
			messageStore?.Add(() => newKey, R["Input_Required"]);
			return;
		}

		// A false return from TryAdd is reported as a duplicate key.
		if (!metaData.CustomFields.TryAdd(newKey, newValue))
		{
			messageStore?.Add(() => newKey, R["Duplicate_Key"]);
			return;
		}

		isAdding = false;
		newKey   = string.Empty;
		newValue = string.Empty;
	}

	protected override void OnParametersSet()
	{
		base.OnParametersSet();

		if (EditDataModel is not null)
		{
			metaData = EditDataModel.Process;
		}

		// Without metadata no EditContext is built and messageStore stays null, which is why the
		// calls elsewhere are null-conditional.
		if (metaData is null) return;

		// This is the EditContext that the form will use.
		presetEditContext = new EditContext(metaData);
		presetEditContext.SetFieldCssClassProvider(new BootstrapFieldClassProvider());
		presetEditContext.OnValidationRequested += HandleValidationRequested;
		messageStore = new ValidationMessageStore(presetEditContext);
	}
	private async Task SaveAsync()
	{
		if (EditDataModel is null) return;

		// Done(true) is raised only after every write has finished.
		await CutFileOperations.SaveAsync(EditDataModel);

		// If we got our datamodel from the record database, make sure the same version is stored there.
		if (RecordDatabase.Contains(EditDataModel))
			await RecordDatabase.UpsertDataModelAsync(EditDataModel);

		await Done.InvokeAsync(true);
	}

	private void HandleValidationRequested(object? sender, ValidationRequestedEventArgs args)
	{
		// Old key messages are removed so they don't carry over into a new validation pass.
		messageStore?.Clear();
	}



	public void Dispose()
	{
		if (presetEditContext != null)
			presetEditContext.OnValidationRequested -= HandleValidationRequested;
	}
}
#pragma warning restore BL0007
