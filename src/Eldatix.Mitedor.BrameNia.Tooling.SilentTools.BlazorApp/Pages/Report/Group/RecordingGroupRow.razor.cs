/*
 * Renders one table row for a recording group and hands every user action back to the parent
 * through event callbacks carrying the group. The parent supplies the group and the selection,
 * edit-mode and tool-check flags, and these decide the cell layout and column span. The only state
 * the row keeps itself is the inline rename: clicking the name swaps it for a text box, and Enter
 * or blur reports the new name while Escape drops it. Drag-and-drop, expansion, selection and the
 * options button are forwarded without being handled here.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Eldatix.Mitedor.Common.Localization;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Report.Group
{
    public class RecordingGroupRow: ComponentBase
    {
        /// <summary>
        /// Scoped-style attribute added with no value to every element and markup fragment, so the
        /// component's isolated CSS rules match them.
        /// </summary>
        private const string ScopeAttribute = "b-e8m49q0eqa";

        /// <summary>
        /// True while the name is shown as a text box instead of bold text; switching it changes
        /// which branch of the render tree is built.
        /// </summary>
        private bool isEditingName;
        /// <summary>
        /// Working copy of the name while renaming, kept separate so Group.ClusterNo is untouched
        /// until the parent accepts the change.
        /// </summary>
        private string editingClusterNo = string.Empty;
        /// <summary>
        /// Filled by the element reference capture only while the rename input is rendered, and
        /// used to focus it.
        /// </summary>
        private ElementReference groupNameInput;
        private ElementReference groupRowElement;

        [Parameter]
        public RecordingGroup Group { get; set; }

        [Parameter]
        public bool IsSelected { get; set; }

        [Parameter]
        public bool IsEditModeActive { get; set; }

        [Parameter]
        public bool IsToolCheckModeActive { get; set; }

        [Parameter]
        public EventCallback<RecordingGroup> OnToggleExpansion { get; set; }

        [Parameter]
        public EventCallback<RecordingGroup> OnGroupSelected { get; set; }

        [Parameter]
        public EventCallback<(RecordingGroup Group, DragEventArgs Event)> OnGroupDrop { get; set; }

        [Parameter]
        public EventCallback<RecordingGroup> OnGroupDragOver { get; set; }

        [Parameter]
        public EventCallback<RecordingGroup> OnGroupDragLeave { get; set; }


        [Parameter]
        public EventCallback<(RecordingGroup Group, string NewName)> OnGroupNameChanged { get; set; }

        [Parameter]
        public EventCallback<RecordingGroup> OnGroupOptionsClick { get; set; }

        /// <summary>
        /// Sequence numbers are fixed per source position so Blazor's diff can match nodes between
        /// renders; reusing or reordering them across branches would confuse that diff.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "tr");
            // When not selected the class ends in a trailing space, which is harmless to the
            // browser.
            builder.AddAttribute(1, "class", "group-row " + (IsSelected ? "selected" : ""));
            builder.AddAttribute(2, "data-drop-target", "true");
            // Exposes the group id on the element so drag-and-drop code outside this component can
            // tell which group is the target.
            builder.AddAttribute(3, "data-drop-target-id", Group.Id);
            builder.AddAttribute(4, "ondrop", EventCallback.Factory.Create<DragEventArgs>(this, OnDrop));
            builder.AddAttribute(5, "ondragover", EventCallback.Factory.Create<DragEventArgs>(this, OnDragOver));
            // Browsers only allow a drop when dragover's default action is cancelled, so without
            // this the ondrop handler would never fire.
            builder.AddEventPreventDefaultAttribute(6, "ondragover", true);
            builder.AddAttribute(7, "ondragleave", EventCallback.Factory.Create<DragEventArgs>(this, OnDragLeave));
            builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnGroupClick));
            builder.AddEventPreventDefaultAttribute(9, "onclick", true);
            // Stops the row click from reaching enclosing elements, so a click here is handled as
            // a group selection only.
            builder.AddEventStopPropagationAttribute(10, "onclick", true);
            builder.AddAttribute(11, ScopeAttribute);
            builder.AddElementReferenceCapture(12, value => groupRowElement = value);

            // The extra leading selection cell exists only in edit mode, which is why GetColspan
            // adds one column in that case.
            if (IsEditModeActive)
            {
                builder.OpenElement(13, "td");
                builder.AddAttribute(14, "class", "d-flex justify-content-center align-items-center h-100");
                builder.AddAttribute(15, ScopeAttribute);
                if (IsSelected)
                {
                    builder.AddMarkupContent(16, "<span class=\"material-icons text-muted\" " + ScopeAttribute + ">\n                    check_circle\n                </span>");
                }
                else
                {
                    builder.AddMarkupContent(17, "<span class=\"material-icons-outlined text-muted\" " + ScopeAttribute + ">\n                    circle\n                </span>");
                }
                builder.CloseElement();
            }

            builder.OpenElement(18, "td");
            builder.AddAttribute(19, "colspan", GetColspan());
            builder.AddAttribute(20, "class", "group-content");
            builder.AddAttribute(21, ScopeAttribute);

            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "group-header d-flex align-items-center py-2");
            builder.AddAttribute(24, ScopeAttribute);

            builder.OpenElement(25, "button");
            builder.AddAttribute(26, "type", "button");
            builder.AddAttribute(27, "class", "btn btn-link p-0 me-2 expand-button");
            builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnToggleExpand));
            // Stops the expand click from bubbling to the row, which would otherwise also raise
            // the selection callback.
            builder.AddEventStopPropagationAttribute(29, "onclick", true);
            builder.AddAttribute(30, ScopeAttribute);
            builder.OpenElement(31, "span");
            builder.AddAttribute(32, "class", "material-icons");
            builder.AddAttribute(33, ScopeAttribute);
            builder.AddContent(34, Group.IsExpanded ? "expand_less" : "expand_more");
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(35, "\n            \n            ");
            builder.AddMarkupContent(36, "<span class=\"material-icons me-2 group-icon\" " + ScopeAttribute + ">\n                folder\n            </span>");

            if (isEditingName)
            {
                builder.OpenElement(37, "input");
                builder.AddAttribute(38, "type", "text");
                builder.AddAttribute(39, "class", "form-control form-control-sm me-2 group-name-input");
                builder.AddAttribute(40, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, OnSaveGroupName));
                builder.AddAttribute(41, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnGroupNameKeyPress));
                // Two-way binding: the value is written from editingClusterNo and each input event
                // writes the typed text back, so the field reflects every keystroke.
                builder.AddAttribute(42, "value", BindConverter.FormatValue(editingClusterNo));
                builder.AddAttribute(43, "oninput", EventCallback.Factory.CreateBinder(this, value => editingClusterNo = value, editingClusterNo));
                // Tells the renderer that the oninput handler updates the value attribute, so
                // re-renders don't overwrite what the user is typing.
                builder.SetUpdatesAttributeName("value");
                builder.AddAttribute(44, ScopeAttribute);
                builder.AddElementReferenceCapture(45, value => groupNameInput = value);
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(46, "strong");
                builder.AddAttribute(47, "class", "group-name me-2");
                builder.AddAttribute(48, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnEditGroupName));
                // Keeps the click that starts a rename from also selecting the group.
                builder.AddEventStopPropagationAttribute(49, "onclick", true);
                builder.AddAttribute(50, ScopeAttribute);
                builder.AddContent(51, Group.ClusterNo);
                builder.CloseElement();
            }

            builder.OpenElement(52, "span");
            builder.AddAttribute(53, "class", "text-muted small me-2");
            builder.AddAttribute(54, ScopeAttribute);
            builder.AddMarkupContent(55, "\n                (");
            builder.AddContent(56, Group.Records.Count);
            builder.AddContent(57, " ");
            // Chooses the singular only for exactly one; for example 1 renders "(1 record)" and 0
            // or 3 render "(0 records)" and "(3 records)".
            builder.AddContent(58, Group.Records.Count == 1 ? "record" : "records");
            builder.AddMarkupContent(59, ")\n            ");
            builder.CloseElement();

            if (!string.IsNullOrEmpty(Group.Description))
            {
                builder.OpenElement(60, "span");
                builder.AddAttribute(61, "class", "text-muted small me-2");
                builder.AddAttribute(62, ScopeAttribute);
                builder.AddMarkupContent(63, "\n                    - ");
                builder.AddContent(64, Group.Description);
                builder.CloseElement();
            }

            builder.OpenElement(65, "span");
            builder.AddAttribute(66, "class", "text-muted small me-2");
            builder.AddAttribute(67, ScopeAttribute);
            // Converts the stored creation time to local time and formats it with the short date
            // pattern "d" in IAppCulture.PcCulture.
            builder.AddContent(68, Group.CreationDate.ToLocalTime().ToString("d", IAppCulture.PcCulture));
            builder.CloseElement();

            if (Group.IsAutoGenerated)
            {
                builder.AddMarkupContent(69, "<span class=\"badge bg-secondary small\" " + ScopeAttribute + ">Auto</span>");
            }

            builder.OpenElement(70, "div");
            builder.AddAttribute(71, "class", "ms-auto");
            builder.AddAttribute(72, ScopeAttribute);
            builder.OpenElement(73, "button");
            builder.AddAttribute(74, "type", "button");
            builder.AddAttribute(75, "class", "btn btn-link p-0 text-muted");
            builder.AddAttribute(76, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnGroupOptions));
            builder.AddEventStopPropagationAttribute(77, "onclick", true);
            builder.AddAttribute(78, ScopeAttribute);
            builder.AddMarkupContent(79, "<span class=\"material-icons\" " + ScopeAttribute + ">more_vert</span>");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Spans the content cell over the rest of the table; tool-check mode takes three columns
        /// fewer, and edit mode adds one for the selection cell. For example, tool-check off and
        /// edit on gives 8 + 1 = 9, and tool-check on and edit off gives 5.
        /// </summary>
        private int GetColspan()
        {
            if (IsToolCheckModeActive)
            {
                if (!IsEditModeActive)
                {
                    return 5;
                }
                else
                {
                    return 6;
                }
            }
            else
            {
                if (!IsEditModeActive)
                {
                    return 8;
                }
                else
                {
                    return 9;
                }
            }
        }


        private async Task OnToggleExpand()
        {
            await OnToggleExpansion.InvokeAsync(Group);
        }

        /// <summary>
        /// Clicks are ignored while renaming so that clicking inside the text box doesn't select
        /// the group.
        /// </summary>
        private async Task OnGroupClick(MouseEventArgs e)
        {
            if (!isEditingName)
            {
                await OnGroupSelected.InvokeAsync(Group);
            }
        }

        private async Task OnDrop(DragEventArgs e)
        {
            await OnGroupDrop.InvokeAsync((Group, e));
        }

        private async Task OnDragOver(DragEventArgs e)
        {
            await OnGroupDragOver.InvokeAsync(Group);
        }

        private async Task OnDragLeave(DragEventArgs e)
        {
            await OnGroupDragLeave.InvokeAsync(Group);
        }

        /// <summary>
        /// Renaming is only offered outside edit mode. StateHasChanged triggers a render that
        /// creates the input, and the short delay lets that render finish so groupNameInput is
        /// captured before focus is requested.
        /// </summary>
        private async Task OnEditGroupName()
        {
            if (!IsEditModeActive)
            {
                isEditingName = true;
                editingClusterNo = Group.ClusterNo;
                StateHasChanged();
                await Task.Delay(10);
                await groupNameInput.FocusAsync();
            }
        }

        /// <summary>
        /// Reached from both blur and Enter. The isEditingName check stops a second report when the
        /// input blurs after Enter has already ended editing. The callback fires only when the text
        /// differs from the current name, and it passes the text as typed, including an empty
        /// string.
        /// </summary>
        private async Task OnSaveGroupName()
        {
            if (isEditingName && editingClusterNo != Group.ClusterNo)
            {
                await OnGroupNameChanged.InvokeAsync((Group, editingClusterNo));
            }
            isEditingName = false;
            StateHasChanged();
        }

        /// <summary>
        /// Other keys do nothing here; the oninput binding has already stored the text.
        /// </summary>
        private async Task OnGroupNameKeyPress(KeyboardEventArgs e)
        {
            if (e.Key == "Enter")
            {
                await OnSaveGroupName();
            }
            else if (e.Key == "Escape")
            {
                // Restores the working copy so the next rename starts from the stored name; no
                // callback is raised.
                editingClusterNo = Group.ClusterNo; // Reset to original name
                isEditingName = false;
                StateHasChanged();
            }
        }

        /// <summary>
        /// Only forwards the group; the parent decides which options to show.
        /// </summary>
        private async Task OnGroupOptions()
        {
            await OnGroupOptionsClick.InvokeAsync(Group);
        }
    }
}
