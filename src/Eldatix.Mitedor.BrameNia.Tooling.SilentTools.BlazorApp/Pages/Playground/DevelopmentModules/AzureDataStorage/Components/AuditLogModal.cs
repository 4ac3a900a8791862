/*
 * Renders a Blazor modal that lists audit log entries supplied by the parent and lets the user
 * narrow them by operation, user, target and date range. The parent owns the data: it passes
 * AuditLogs and IsLoading in, and the component raises OnLoadLogs with an AuditLogFilters built
 * from its private filter fields whenever Apply, Clear or Refresh is clicked. Filter inputs write
 * straight into those fields through binders, so typed values survive re-renders but are sent only
 * when a button is pressed. BuildRenderTree lays out a header, the filter panel, a body and a
 * footer. The body shows a spinner, an empty-state notice or the table, which is built row by row.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground.DevelopmentModules.AzureDataStorage.Models;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground.DevelopmentModules.AzureDataStorage.Components
{
	// Audit Log Viewer Modal
	public class AuditLogModal : ComponentBase
	{
		/// <summary>
		/// Matches the value format of an HTML datetime-local input with seconds. It is used both
		/// to format the bound value and to parse the changed one, with invariant culture, so the
		/// browser's string round-trips whatever the host culture is.
		/// </summary>
		private const string DateTimeInputFormat = "yyyy-MM-ddTHH:mm:ss";

		/// <summary>
		/// Value and text pairs for the operation dropdown. The empty value is the "All Operations"
		/// choice, which HandleApplyFilters turns into a null OperationType so that no operation
		/// filter is sent.
		/// </summary>
		private static readonly (string Value, string Text)[] OperationTypeOptions =
		{
			("", "All Operations"),
			("Upload", "Upload"),
			("Download", "Download"),
			("Delete", "Delete"),
			("BatchUpload", "Batch Upload"),
			("BatchDownload", "Batch Download"),
			("BatchDelete", "Batch Delete"),
			("Search", "Search")
		};

		[Parameter] public bool IsVisible { get; set; }
		[Parameter] public bool IsLoading { get; set; }
		/// <summary>
		/// Rows drawn by BuildLogTable, in list order. It defaults to an empty list so the Count
		/// check in BuildRenderTree has a list before the parent sets one.
		/// </summary>
		[Parameter, EditorRequired] public List<AuditLog> AuditLogs { get; set; } = new();

		[Parameter] public EventCallback OnClose { get; set; }
		/// <summary>
		/// Raised by Apply, Refresh and Clear with the filter object. The component holds no
		/// fetching code, so new rows arrive only through AuditLogs.
		/// </summary>
		[Parameter] public EventCallback<AuditLogFilters> OnLoadLogs { get; set; }

		/// <summary>
		/// Filter state lives in fields rather than parameters, so it persists across parent
		/// re-renders. An empty string means no filter for the three text fields, and null means an
		/// open bound for the dates.
		/// </summary>
		private string _filterOperationType = string.Empty;
		private string _filterUser = string.Empty;
		private string _filterTarget = string.Empty;
		private DateTime? _filterStartDate;
		private DateTime? _filterEndDate;

		/// <summary>
		/// Sequence numbers fall into fixed ranges: the outer frame uses 0–11, the filter panel
		/// 100–136, the loading and empty notices 200–201, the table 300–478 and the footer
		/// 500–506. These must stay constant and distinct so the renderer can diff frames, so any
		/// new element needs an unused number.
		/// </summary>
		protected override void BuildRenderTree(RenderTreeBuilder builder)
		{
			builder.OpenElement(0, "div");
			builder.AddAttribute(1, "class", "modal-content");

			builder.OpenElement(2, "div");
			builder.AddAttribute(3, "class", "modal-header");
			builder.AddMarkupContent(4, "<h5 class=\"modal-title\"><span class=\"material-icons align-middle me-2\">history</span>\n\t\t\tAudit Log\n\t\t</h5>\n\t\t");
			builder.OpenElement(5, "button");
			builder.AddAttribute(6, "type", "button");
			builder.AddAttribute(7, "class", "btn-close");
			// The header close button and the footer Close button both go through HandleClose,
			// which only raises OnClose. Hiding the modal is left to the parent.
			builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleClose));
			builder.AddAttribute(9, "aria-label", "Close");
			builder.CloseElement();
			builder.CloseElement();

			builder.OpenElement(10, "div");
			builder.AddAttribute(11, "class", "modal-body");

			// Filter Panel
			BuildFilterPanel(builder);

			// Audit Log Table
			if (IsLoading)
			{
				builder.AddMarkupContent(200, "<div class=\"text-center py-5\"><div class=\"spinner-border text-primary\" role=\"status\"><span class=\"visually-hidden\">Loading...</span></div>\n\t\t\t\t<p class=\"mt-2 text-muted\">Loading audit logs...</p></div>");
			}
			else if (AuditLogs.Count == 0)
			{
				builder.AddMarkupContent(201, "<div class=\"alert alert-info\" role=\"alert\"><span class=\"material-icons align-middle me-2\">info</span>\n\t\t\t\tNo audit logs found matching the current filters.\n\t\t\t</div>");
			}
			else
			{
				BuildLogTable(builder);
			}

			builder.CloseElement();

			builder.OpenElement(500, "div");
			builder.AddAttribute(501, "class", "modal-footer");
			builder.OpenElement(502, "button");
			builder.AddAttribute(503, "type", "button");
			builder.AddAttribute(504, "class", "btn btn-secondary");
			builder.AddAttribute(505, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleClose));
			builder.AddContent(506, "Close");
			builder.CloseElement();
			builder.CloseElement();

			builder.CloseElement();
		}

		private void BuildFilterPanel(RenderTreeBuilder builder)
		{
			builder.OpenElement(100, "div");
			builder.AddAttribute(101, "class", "card mb-3");
			builder.OpenElement(102, "div");
			builder.AddAttribute(103, "class", "card-body");
			builder.OpenElement(104, "div");
			builder.AddAttribute(105, "class", "row g-3");

			builder.OpenElement(106, "div");
			builder.AddAttribute(107, "class", "col-12 col-md-3");
			builder.AddMarkupContent(108, "<label class=\"form-label small\">Operation Type</label>\n\t\t\t\t\t\t");
			builder.OpenElement(109, "select");
			builder.AddAttribute(110, "class", "form-select form-select-sm");
			builder.AddAttribute(111, "disabled", IsLoading);
			builder.AddAttribute(112, "value", BindConverter.FormatValue(_filterOperationType));
			// Manual two-way binding: value is formatted from the field, onchange writes back
			// through a binder, and SetUpdatesAttributeName tells the renderer that the browser
			// itself changes value, so it tracks that attribute when diffing.
			builder.AddAttribute(113, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => _filterOperationType = value, _filterOperationType));
			builder.SetUpdatesAttributeName("value");
			// Every option reuses sequence numbers 114–117 inside the loop. Blazor permits
			// repeated sequence numbers in a loop, and this option list is static.
			foreach (var option in OperationTypeOptions)
			{
				builder.OpenElement(114, "option");
				builder.AddAttribute(115, "value", option.Value);
				builder.AddContent(116, option.Text);
				builder.CloseElement();
			}
			builder.CloseElement();
			builder.CloseElement();

			// Each helper call gets its own region because the helpers restart their sequence
			// numbers at 0. The regions keep the repeated numbers of the two text filters and the
			// two date filters from colliding within this element.
			builder.OpenRegion(120);
			BuildTextFilter(builder, "User Email", "user@example.com", _filterUser, value => _filterUser = value);
			builder.CloseRegion();

			builder.OpenRegion(121);
			BuildTextFilter(builder, "Target (Recording ID)", "Recording ID", _filterTarget, value => _filterTarget = value);
			builder.CloseRegion();

			builder.OpenRegion(122);
			BuildDateFilter(builder, "Start Date", _filterStartDate, value => _filterStartDate = value);
			builder.CloseRegion();

			builder.OpenRegion(123);
			BuildDateFilter(builder, "End Date", _filterEndDate, value => _filterEndDate = value);
			builder.CloseRegion();

			builder.OpenElement(130, "div");
			builder.AddAttribute(131, "class", "col-12 col-md-6 d-flex align-items-end");
			builder.OpenElement(132, "div");
			builder.AddAttribute(133, "class", "btn-group btn-group-sm w-100");

			builder.OpenRegion(134);
			// The three buttons differ only in style, icon, text and handler. Apply and Refresh
			// send the current fields, and Clear resets them first.
			BuildFilterButton(builder, "btn btn-primary", "filter_list", "Apply Filters", HandleApplyFilters);
			builder.CloseRegion();

			builder.OpenRegion(135);
			BuildFilterButton(builder, "btn btn-outline-secondary", "clear", "Clear", HandleClearFilters);
			builder.CloseRegion();

			builder.OpenRegion(136);
			BuildFilterButton(builder, "btn btn-outline-primary", "refresh", "Refresh", HandleRefresh);
			builder.CloseRegion();

			builder.CloseElement();
			builder.CloseElement();

			builder.CloseElement();
			builder.CloseElement();
			builder.CloseElement();
		}

		/// <summary>
		/// Builds one labelled text input bound to a filter field. The setter lambda passed in
		/// assigns straight to the matching private field.
		/// </summary>
		private void BuildTextFilter(RenderTreeBuilder builder, string label, string placeholder, string value, Action<string> setter)
		{
			builder.OpenElement(0, "div");
			builder.AddAttribute(1, "class", "col-12 col-md-3");
			builder.OpenElement(2, "label");
			builder.AddAttribute(3, "class", "form-label small");
			builder.AddContent(4, label);
			builder.CloseElement();
			builder.OpenElement(5, "input");
			builder.AddAttribute(6, "type", "text");
			builder.AddAttribute(7, "class", "form-control form-control-sm");
			builder.AddAttribute(8, "placeholder", placeholder);
			builder.AddAttribute(9, "disabled", IsLoading);
			builder.AddAttribute(10, "value", BindConverter.FormatValue(value));
			// Binding on oninput updates the field on every keystroke rather than on blur, so
			// Apply sends whatever is currently typed.
			builder.AddAttribute(11, "oninput", EventCallback.Factory.CreateBinder(this, setter, value));
			builder.SetUpdatesAttributeName("value");
			builder.CloseElement();
			builder.CloseElement();
		}

		private void BuildDateFilter(RenderTreeBuilder builder, string label, DateTime? value, Action<DateTime?> setter)
		{
			builder.OpenElement(0, "div");
			builder.AddAttribute(1, "class", "col-12 col-md-3");
			builder.OpenElement(2, "label");
			builder.AddAttribute(3, "class", "form-label small");
			builder.AddContent(4, label);
			builder.CloseElement();
			builder.OpenElement(5, "input");
			builder.AddAttribute(6, "type", "datetime-local");
			builder.AddAttribute(7, "class", "form-control form-control-sm");
			builder.AddAttribute(8, "disabled", IsLoading);
			builder.AddAttribute(9, "value", BindConverter.FormatValue(value, DateTimeInputFormat, CultureInfo.InvariantCulture));
			// Parsing uses the same format and culture as the value above. The setter is a
			// DateTime? binder, so an emptied input can map back to null, which is sent as an
			// open-ended bound.
			builder.AddAttribute(10, "onchange", EventCallback.Factory.CreateBinder(this, setter, value, DateTimeInputFormat, CultureInfo.InvariantCulture));
			builder.SetUpdatesAttributeName("value");
			builder.CloseElement();
			builder.CloseElement();
		}

		private void BuildFilterButton(RenderTreeBuilder builder, string cssClass, string icon, string text, Func<Task> handler)
		{
			builder.OpenElement(0, "button");
			builder.AddAttribute(1, "class", cssClass);
			// The handler is wrapped in an EventCallback tied to this component, so the component
			// re-renders after the returned task completes.
			builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, handler));
			// All filter buttons are disabled while IsLoading is true, matching the disabled
			// inputs, so filters can't be changed or re-sent mid-load.
			builder.AddAttribute(3, "disabled", IsLoading);
			builder.OpenElement(4, "span");
			builder.AddAttribute(5, "class", "material-icons align-middle");
			builder.AddAttribute(6, "style", "font-size: 16px;");
			builder.AddContent(7, icon);
			builder.CloseElement();
			builder.AddContent(8, " " + text);
			builder.CloseElement();
		}

		private void BuildLogTable(RenderTreeBuilder builder)
		{
			builder.OpenElement(300, "div");
			builder.AddAttribute(301, "class", "table-responsive");
			builder.OpenElement(302, "table");
			builder.AddAttribute(303, "class", "table table-hover table-sm align-middle mb-0");
			builder.AddMarkupContent(304, "<thead class=\"table-light sticky-top\"><tr><th scope=\"col\" style=\"width: 50px;\"></th>\n\t\t\t\t\t\t\t<th scope=\"col\">Operation</th>\n\t\t\t\t\t\t\t<th scope=\"col\">User</th>\n\t\t\t\t\t\t\t<th scope=\"col\">Target</th>\n\t\t\t\t\t\t\t<th scope=\"col\">Timestamp</th>\n\t\t\t\t\t\t\t<th scope=\"col\" class=\"text-center\">Duration</th>\n\t\t\t\t\t\t\t<th scope=\"col\" class=\"text-center\">Items</th>\n\t\t\t\t\t\t\t<th scope=\"col\">Location</th>\n\t\t\t\t\t\t\t<th scope=\"col\">Status</th></tr></thead>\n\t\t\t\t\t");
			builder.OpenElement(305, "tbody");
			// Rows are emitted in the order the parent supplied. No sorting or filtering happens
			// here, because the filters only reach the parent through OnLoadLogs.
			foreach (var log in AuditLogs)
			{
				BuildLogRow(builder, log);
			}
			builder.CloseElement();
			builder.CloseElement();
			builder.CloseElement();

			builder.OpenElement(310, "div");
			builder.AddAttribute(311, "class", "mt-3 text-muted small");
			builder.AddContent(312, $"Showing {AuditLogs.Count} audit log entries (max 200)");
			builder.CloseElement();
		}

		/// <summary>
		/// Builds one table row per entry. Blank optional text is either omitted or replaced with
		/// "N/A", depending on the column.
		/// </summary>
		private void BuildLogRow(RenderTreeBuilder builder, AuditLog log)
		{
			builder.OpenElement(400, "tr");

			builder.OpenElement(401, "td");
			builder.AddAttribute(402, "class", "text-center");
			builder.OpenElement(403, "span");
			builder.AddAttribute(404, "class", "material-icons " + GetSuccessClass(log.Success));
			builder.AddContent(405, GetSuccessIcon(log.Success));
			builder.CloseElement();
			builder.CloseElement();

			builder.OpenElement(410, "td");
			builder.OpenElement(411, "span");
			builder.AddAttribute(412, "class", GetOperationBadgeClass(log.OperationType, log.Success));
			builder.OpenElement(413, "span");
			builder.AddAttribute(414, "class", "material-icons align-middle");
			builder.AddAttribute(415, "style", "font-size: 14px;");
			builder.AddContent(416, GetOperationIcon(log.OperationType));
			builder.CloseElement();
			builder.AddMarkupContent(417, "\n\t\t\t\t\t\t\t\t\t\t");
			builder.AddContent(418, log.OperationType);
			if (log.IsBatchSummary)
			{
				builder.AddMarkupContent(419, "<span class=\"ms-1\">(Batch)</span>");
			}
			builder.CloseElement();
			builder.CloseElement();

			builder.OpenElement(420, "td");
			builder.OpenElement(421, "div");
			builder.AddAttribute(422, "class", "small");
			builder.OpenElement(423, "div");
			builder.AddAttribute(424, "class", "fw-semibold");
			// UserEmail falls back to "N/A" when null. UserName is shown underneath only when it
			// has non-whitespace text.
			builder.AddContent(425, log.UserEmail ?? "N/A");
			builder.CloseElement();
			if (!string.IsNullOrWhiteSpace(log.UserName))
			{
				builder.OpenElement(426, "div");
				builder.AddAttribute(427, "class", "text-muted");
				builder.AddContent(428, log.UserName);
				builder.CloseElement();
			}
			builder.CloseElement();
			builder.CloseElement();

			builder.OpenElement(430, "td");
			builder.OpenElement(431, "div");
			builder.AddAttribute(432, "class", "small");
			if (!string.IsNullOrWhiteSpace(log.TargetName))
			{
				builder.OpenElement(433, "div");
				builder.AddAttribute(434, "class", "fw-semibold");
				builder.AddContent(435, log.TargetName);
				builder.CloseElement();
			}
			if (!string.IsNullOrWhiteSpace(log.TargetId))
			{
				builder.OpenElement(436, "div");
				builder.AddAttribute(437, "class", "text-muted font-monospace");
				builder.AddAttribute(438, "style", "font-size: 0.7rem;");
				builder.AddContent(439, log.TargetId);
				builder.CloseElement();
			}
			// "N/A" appears only when both the target name and the target ID are blank, so a row
			// with just an ID shows the ID alone.
			if (string.IsNullOrWhiteSpace(log.TargetName) && string.IsNullOrWhiteSpace(log.TargetId))
			{
				builder.AddMarkupContent(440, "<span class=\"text-muted\">N/A</span>");
			}
			builder.CloseElement();
			builder.CloseElement();

			builder.OpenElement(450, "td");
			builder.AddAttribute(451, "class", "small");
			builder.AddContent(452, FormatTimestamp(log.Timestamp));
			builder.CloseElement();

			builder.OpenElement(453, "td");
			builder.AddAttribute(454, "class", "text-center small");
			builder.AddContent(455, FormatDuration(log.DurationMs));
			builder.CloseElement();

			builder.OpenElement(456, "td");
			builder.AddAttribute(457, "class", "text-center small");
			// ItemCount is nullable, and a null count prints "-" rather than 0.
			builder.AddContent(458, log.ItemCount?.ToString() ?? "-");
			builder.CloseElement();

			builder.OpenElement(460, "td");
			builder.AddAttribute(461, "class", "small");
			builder.OpenElement(462, "div");
			if (!string.IsNullOrWhiteSpace(log.IpAddress))
			{
				builder.OpenElement(463, "div");
				builder.AddMarkupContent(464, "<span class=\"material-icons align-middle\" style=\"font-size: 14px;\">language</span> ");
				builder.AddContent(465, log.IpAddress);
				builder.CloseElement();
			}
			if (!string.IsNullOrWhiteSpace(log.Location))
			{
				builder.OpenElement(466, "div");
				builder.AddMarkupContent(467, "<span class=\"material-icons align-middle\" style=\"font-size: 14px;\">location_on</span> ");
				builder.AddContent(468, log.Location);
				builder.CloseElement();
			}
			if (string.IsNullOrWhiteSpace(log.IpAddress) && string.IsNullOrWhiteSpace(log.Location))
			{
				builder.AddMarkupContent(469, "<span class=\"text-muted\">N/A</span>");
			}
			builder.CloseElement();
			builder.CloseElement();

			builder.OpenElement(470, "td");
			if (log.Success)
			{
				builder.AddMarkupContent(471, "<span class=\"badge bg-success\">Success</span>");
			}
			else
			{
				builder.OpenElement(472, "span");
				builder.AddAttribute(473, "class", "badge bg-danger");
				// On failure, the error message is set as the badge tooltip. It is also repeated
				// below the badge when it is not blank.
				builder.AddAttribute(474, "title", log.ErrorMessage);
				builder.AddContent(475, "Failed");
				builder.CloseElement();
				if (!string.IsNullOrWhiteSpace(log.ErrorMessage))
				{
					builder.OpenElement(476, "div");
					builder.AddAttribute(477, "class", "small text-danger mt-1");
					builder.AddContent(478, log.ErrorMessage);
					builder.CloseElement();
				}
			}
			builder.CloseElement();

			builder.CloseElement();
		}

		private async Task HandleClose()
		{
			await OnClose.InvokeAsync();
		}

		/// <summary>
		/// Whitespace-only text filters become null, while non-blank values are sent as typed,
		/// without trimming. The dates pass through unchanged, with null meaning no bound.
		/// </summary>
		private async Task HandleApplyFilters()
		{
			var filters = new AuditLogFilters
			{
				OperationType = string.IsNullOrWhiteSpace(_filterOperationType) ? null : _filterOperationType,
				User = string.IsNullOrWhiteSpace(_filterUser) ? null : _filterUser,
				Target = string.IsNullOrWhiteSpace(_filterTarget) ? null : _filterTarget,
				StartDate = _filterStartDate,
				EndDate = _filterEndDate
			};
			await OnLoadLogs.InvokeAsync(filters);
		}

		/// <summary>
		/// The fields are reset before the reload request, so the inputs and the request agree on
		/// the next render. The new AuditLogFilters carries whatever defaults that type has.
		/// </summary>
		private async Task HandleClearFilters()
		{
			_filterOperationType = string.Empty;
			_filterUser = string.Empty;
			_filterTarget = string.Empty;
			_filterStartDate = null;
			_filterEndDate = null;
			await OnLoadLogs.InvokeAsync(new AuditLogFilters());
		}

		/// <summary>
		/// Builds the same filter object as HandleApplyFilters, so Refresh re-runs the current
		/// inputs.
		/// </summary>
		private async Task HandleRefresh()
		{
			var filters = new AuditLogFilters
			{
				OperationType = string.IsNullOrWhiteSpace(_filterOperationType) ? null : _filterOperationType,
				User = string.IsNullOrWhiteSpace(_filterUser) ? null : _filterUser,
				Target = string.IsNullOrWhiteSpace(_filterTarget) ? null : _filterTarget,
				StartDate = _filterStartDate,
				EndDate = _filterEndDate
			};
			await OnLoadLogs.InvokeAsync(filters);
		}

		/// <summary>
		/// Resets the fields without raising OnLoadLogs or calling StateHasChanged. The inputs show
		/// the cleared values only after the next render.
		/// </summary>
		public void ClearFilters()
		{
			_filterOperationType = string.Empty;
			_filterUser = string.Empty;
			_filterTarget = string.Empty;
			_filterStartDate = null;
			_filterEndDate = null;
		}

		/// <summary>
		/// Batch variants share the icon of their single-item operation. Any other value falls back
		/// to "settings".
		/// </summary>
		private static string GetOperationIcon(string operationType) => operationType switch
		{
			"Upload" => "cloud_upload",
			"Download" => "cloud_download",
			"Delete" => "delete",
			"BatchUpload" => "cloud_upload",
			"BatchDownload" => "cloud_download",
			"BatchDelete" => "delete",
			"Search" => "search",
			_ => "settings"
		};

		private static string GetOperationBadgeClass(string operationType, bool success)
		{
			// Failure overrides the operation colour, so every failed entry gets the danger badge
			// whatever its type.
			if (!success)
				return "badge bg-danger";

			// Otherwise the colour is chosen by operation family. For example, BatchDelete and
			// Delete both get the warning badge with dark text, and unrecognised types get the
			// primary badge.
			return operationType switch
			{
				"Upload" or "BatchUpload" => "badge bg-success",
				"Download" or "BatchDownload" => "badge bg-info",
				"Delete" or "BatchDelete" => "badge bg-warning text-dark",
				"Search" => "badge bg-secondary",
				_ => "badge bg-primary"
			};
		}

		private static string GetSuccessIcon(bool success) => success ? "check_circle" : "error";
		private static string GetSuccessClass(bool success) => success ? "text-success" : "text-danger";

		/// <summary>
		/// Null shows "N/A", anything under one second shows whole milliseconds, and anything else
		/// shows seconds with two decimals. For example, 850 gives "850ms" and 1234 gives 1.234
		/// rounded to "1.23s", with the decimal separator taken from the current culture.
		/// </summary>
		private static string FormatDuration(long? durationMs)
		{
			if (durationMs == null)
				return "N/A";

			if (durationMs.Value < 1000)
				return $"{durationMs.Value}ms";

			return $"{durationMs.Value / 1000.0:F2}s";
		}

		private static string FormatTimestamp(DateTime timestamp)
		{
			// ToLocalTime converts to the process's local time zone. A value of Unspecified kind
			// is treated as UTC, and a value already of Local kind is returned unchanged.
			var localTime = timestamp.ToLocalTime();
			var now = DateTime.Now;

			// Days are compared by calendar date, not by elapsed hours. An entry at 23:59 local
			// time on the previous day shows as "Yesterday at 23:59:00", even if it is only
			// minutes old.
			if (localTime.Date == now.Date)
				return $"Today at {localTime:HH:mm:ss}";

			if (localTime.Date == now.Date.AddDays(-1))
				return $"Yesterday at {localTime:HH:mm:ss}";

			// Anything older than yesterday, or later than today, gets a full invariant date and
			// time.
			return localTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
		}
	}
}
