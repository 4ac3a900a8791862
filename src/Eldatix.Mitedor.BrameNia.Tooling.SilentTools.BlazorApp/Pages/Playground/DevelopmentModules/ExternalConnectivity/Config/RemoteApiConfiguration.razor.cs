/*
 * Renders the settings form for the remote API client: a base address text field and a polling
 * interval in milliseconds, each bound to the inherited Settings model with a validation message
 * beneath it. ValueChanged callbacks write straight into Settings. ValueExpression and For point
 * at the same properties so that validation messages attach to the right field.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.RemoteApi;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground.DevelopmentModules.ExternalConnectivity.Config;

public class RemoteApiConfiguration : GenericServiceConfig<RemoteApiClient, RemoteApiConfigModel>
{
	/// <summary>
	/// Sequence numbers must stay constant, increasing literals for each position because Blazor
	/// diffs the tree by them; new content needs new numbers rather than a renumbering of existing
	/// ones. Every OpenElement or OpenComponent needs a matching close.
	/// </summary>
	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenElement(0, "div");
		builder.AddAttribute(1, "class", "remote-api-adapter-setup-grid");
		builder.AddAttribute(2, "b-jrvnx0c55p");
		builder.OpenElement(3, "div");
		builder.AddAttribute(4, "class", "gcs-1");
		builder.AddAttribute(5, "b-jrvnx0c55p");

		// Base address
		builder.AddMarkupContent(6, "<label for=\"baseAddress\" class=\"form-label text-muted \" b-jrvnx0c55p>Base address</label>\n        ");
		builder.OpenComponent<InputText>(7);
		builder.AddComponentParameter(8, "id", "baseAddress");
		builder.AddComponentParameter(9, "class", "form-control");
		// Value, ValueChanged and ValueExpression together give two-way binding. The input uses
		// the expression to identify the field for edit-context validation.
		builder.AddComponentParameter(10, nameof(InputText.Value), Settings.BaseAddress);
		builder.AddComponentParameter(11, nameof(InputText.ValueChanged), EventCallback.Factory.Create<string>(this, value => Settings.BaseAddress = value));
		builder.AddComponentParameter(12, nameof(InputText.ValueExpression), (Expression<Func<string>>)(() => Settings.BaseAddress));
		builder.CloseComponent();
		builder.AddMarkupContent(13, "\n        ");
		builder.OpenComponent<ValidationMessage<string>>(14);
		// For must name the same property as the input's ValueExpression, or the message will not
		// show that field's errors.
		builder.AddComponentParameter(15, nameof(ValidationMessage<string>.For), (Expression<Func<string>>)(() => Settings.BaseAddress));
		builder.AddComponentParameter(16, "class", "invalid-feedback");
		builder.CloseComponent();
		builder.AddMarkupContent(17, "\n\n        ");

		// Polling interval
		builder.AddMarkupContent(18, "<label for=\"pollingInterval\" class=\"form-label text-muted mt-3\" b-jrvnx0c55p>Polling interval (ms)</label>\n        ");
		// A nullable int lets the user clear the field, which stores null instead of failing to
		// parse.
		builder.OpenComponent<InputNumber<int?>>(19);
		builder.AddComponentParameter(20, "id", "pollingInterval");
		builder.AddComponentParameter(21, "class", "form-control");
		builder.AddComponentParameter(22, nameof(InputNumber<int?>.Value), Settings.PollingInterval);
		builder.AddComponentParameter(23, nameof(InputNumber<int?>.ValueChanged), EventCallback.Factory.Create<int?>(this, value => Settings.PollingInterval = value));
		builder.AddComponentParameter(24, nameof(InputNumber<int?>.ValueExpression), (Expression<Func<int?>>)(() => Settings.PollingInterval));
		builder.CloseComponent();
		builder.AddMarkupContent(25, "\n        ");
		builder.OpenComponent<ValidationMessage<int?>>(26);
		builder.AddComponentParameter(27, nameof(ValidationMessage<int?>.For), (Expression<Func<int?>>)(() => Settings.PollingInterval));
		builder.AddComponentParameter(28, "class", "invalid-feedback");
		builder.CloseComponent();

		// Closes the inner column div first, then the outer grid div, matching the two opens at
		// the top.
		builder.CloseElement();
		builder.CloseElement();
	}
}
