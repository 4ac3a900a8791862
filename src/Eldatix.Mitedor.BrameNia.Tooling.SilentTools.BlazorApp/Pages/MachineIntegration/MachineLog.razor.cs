/*
 * Renders a tile that shows a machine's event log in a virtualized table, plus a settings modal
 * with export and delete actions. On initialization it listens to the connectivity service's
 * collection of external services and picks the first IMachineManagerCpc1 from it, using that
 * manager's logger if it has one. The logger's new-entry, updated-entry and cleared streams each
 * reload the virtualized table and then re-render the component. The table pulls rows on demand
 * through LoadLogEntries, which reads whichever logger is current, so replacing the logger in
 * UpdateService changes what the next reload shows. Export writes the entries to a spreadsheet in
 * the temp path on a background task and passes the file to the export provider; delete clears the
 * logger.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Input;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Modal;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Abstractions;
using Eldatix.Mitedor.BrameNia.ClientBackend.MachineIntegration;
using Eldatix.Mitedor.BrameNia.ClientBackend.MachineIntegration.Logging;
using Eldatix.Mitedor.BrameNia.ClientBackend.Notifications;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Data;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared;
using Eldatix.Mitedor.Common;
using Eldatix.Mitedor.Common.Logging;
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Threading.Tasks;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.MachineIntegration
{
  /// <summary>
  /// Holds one logger at a time; its three stream subscriptions are grouped in one composite so
  /// they can be dropped together when the logger changes or the component is disposed.
  /// </summary>
  public class MachineLog : SubscribingComponent
  {
    /// <summary>
    /// Added as a bare attribute to every plain HTML element rendered below, but not to the child
    /// components.
    /// </summary>
    private const string ScopeAttribute = "b-exkmz14azc";

    [Inject]
    private BrameNia.ClientBackend.ExternalConnectivity.Abstractions.IExternalConnectivity ExternalConnectivityService { get; set; }

    [Inject]
    private IExportFileProvider FileSaver { get; set; }

    [Inject]
    private IStoragePathProvider StoragePathProvider { get; set; }

    [Inject]
    private INotificationService NotificationService { get; set; }

    [Inject]
    private NavigationManager NavManager { get; set; }

    /// <summary>
    /// Set by the reference capture in BuildRenderTree during rendering, so it is null until the
    /// component has rendered once.
    /// </summary>
    private ModalGeneric SettingsModal { get; set; }

    /// <summary>
    /// Captured reference to the virtualized table, null until it has rendered; every refresh path
    /// checks it before calling RefreshDataAsync.
    /// </summary>
    private Virtualize<LogEntry> logTable;
    /// <summary>
    /// Null when no matching service with a logger exists; LoadLogEntries, DropLog and ExportLog
    /// all treat null as an empty log.
    /// </summary>
    private IMachineEventLogger machineEventLogger;
    private CompositeDisposable subscriptionDisposable;

    /// <summary>
    /// The integer passed to each builder call marks that frame's position for render diffing, so
    /// when markup is edited the numbers must stay fixed and increasing within each block.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
      builder.OpenComponent<Tile>(0);
      builder.AddComponentParameter(1, "CssClass", "placer-mi-log");
      builder.AddComponentParameter(2, "InfoURL", "machine/log");
      // The null-conditional call covers an edit click that arrives before the modal reference has
      // been captured.
      builder.AddComponentParameter(3, "EditEvent", EventCallback.Factory.Create(this, () => SettingsModal?.Activate()));
      builder.AddComponentParameter(4, "Title", (string)R["Machine_WidgetLog.Title"]);
      builder.AddAttribute(5, "ChildContent", (RenderFragment)(tileContent =>
      {
        tileContent.OpenComponent<ScrollControl>(6);
        tileContent.AddComponentParameter(7, "CssClass", "h-100");
        tileContent.AddAttribute(8, "ChildContent", (RenderFragment)(scrollContent =>
        {
          scrollContent.OpenElement(9, "table");
          scrollContent.AddAttribute(10, "class", "table align-middle table-borderless table-hover m-0 tableFixHead");
          scrollContent.AddAttribute(11, ScopeAttribute);
          scrollContent.OpenElement(12, "tbody");
          scrollContent.AddAttribute(13, ScopeAttribute);
          scrollContent.OpenComponent<Virtualize<LogEntry>>(14);
          // Rows come from a provider delegate rather than a bound collection, so the table only
          // asks for the visible window and reloads only when RefreshDataAsync is called.
          scrollContent.AddComponentParameter(15, "ItemsProvider", new ItemsProviderDelegate<LogEntry>(LoadLogEntries));
          scrollContent.AddComponentParameter(16, "ItemContent", (RenderFragment<LogEntry>)(item => itemContent =>
          {
            itemContent.OpenComponent<MachineLogEntry>(17);
            itemContent.AddComponentParameter(18, "Item", item);
            itemContent.CloseComponent();
          }));
          // This reference is what lets Refresh, LogCleared and the collection handler reload the
          // rows.
          scrollContent.AddComponentReferenceCapture(19, value => logTable = (Virtualize<LogEntry>)value);
          scrollContent.CloseComponent();
          scrollContent.CloseElement();

          scrollContent.OpenElement(21, "thead");
          scrollContent.AddAttribute(22, ScopeAttribute);
          scrollContent.OpenElement(23, "tr");
          scrollContent.AddAttribute(24, ScopeAttribute);

          scrollContent.OpenElement(25, "th");
          scrollContent.AddAttribute(26, "class", "text-center fw-normal col-md-1");
          scrollContent.AddAttribute(27, "scope", "col");
          scrollContent.AddAttribute(28, ScopeAttribute);
          scrollContent.AddContent(29, (string)R["MachineLog_HeaderStatus"]);
          scrollContent.CloseElement();

          scrollContent.OpenElement(31, "th");
          scrollContent.AddAttribute(32, "class", "fw-normal col-md-auto");
          scrollContent.AddAttribute(33, "scope", "col");
          scrollContent.AddAttribute(34, ScopeAttribute);
          scrollContent.AddContent(35, (string)R["MachineLog_HeaderEventDescription"]);
          scrollContent.CloseElement();

          scrollContent.OpenElement(37, "th");
          scrollContent.AddAttribute(38, "class", "text-center fw-normal col-md-2");
          scrollContent.AddAttribute(39, "scope", "col");
          scrollContent.AddAttribute(40, ScopeAttribute);
          scrollContent.AddContent(41, (string)R["MachineLog_HeaderActionDirection"]);
          scrollContent.CloseElement();

          scrollContent.OpenElement(43, "th");
          scrollContent.AddAttribute(44, "class", "text-center fw-normal col-md-1");
          scrollContent.AddAttribute(45, "scope", "col");
          scrollContent.AddAttribute(46, ScopeAttribute);
          scrollContent.AddContent(47, (string)R["MachineLog_HeaderActionType"]);
          scrollContent.CloseElement();

          scrollContent.OpenElement(49, "th");
          scrollContent.AddAttribute(50, "class", "text-center fw-normal col-md-1");
          scrollContent.AddAttribute(51, "scope", "col");
          scrollContent.AddAttribute(52, ScopeAttribute);
          scrollContent.AddContent(53, (string)R["MachineLog_HeaderActionValue"]);
          scrollContent.CloseElement();

          scrollContent.OpenElement(55, "th");
          scrollContent.AddAttribute(56, "class", "fw-normal col-md-2");
          scrollContent.AddAttribute(57, "scope", "col");
          scrollContent.AddAttribute(58, ScopeAttribute);
          scrollContent.AddContent(59, (string)R["MachineLog_HeaderTimestamp"]);
          scrollContent.CloseElement();

          scrollContent.CloseElement();
          scrollContent.CloseElement();
          scrollContent.CloseElement();
        }));
        tileContent.CloseComponent();
      }));
      builder.CloseComponent();

      // The modal footer shows only the close button, because the verify button is hidden; the
      // export and delete actions sit in the body.
      builder.OpenComponent<ModalGeneric>(61);
      builder.AddComponentParameter(62, "IsCancelButtonHidden", false);
      builder.AddComponentParameter(63, "IsVerifyButtonHidden", true);
      builder.AddComponentParameter(64, "IsModalBodyNotUsed", false);
      builder.AddComponentParameter(65, "TextButtonCancel", (string)R["Button_Close"]);
      builder.AddComponentParameter(66, "IconButtonCancel", "close");
      builder.AddComponentParameter(67, "ModalSize", ModalSize.Large);
      builder.AddComponentParameter(68, "TextTitle", (string)R["Machine_WidgetLog.Title"]);
      builder.AddAttribute(69, "ChildContent", (RenderFragment)(modalContent =>
      {
        modalContent.OpenElement(70, "div");
        modalContent.AddAttribute(71, "class", "container");
        modalContent.AddAttribute(72, ScopeAttribute);
        modalContent.OpenElement(73, "div");
        modalContent.AddAttribute(74, "class", "row");
        modalContent.AddAttribute(75, ScopeAttribute);
        modalContent.OpenElement(76, "div");
        modalContent.AddAttribute(77, "class", "text-center");
        modalContent.AddAttribute(78, ScopeAttribute);

        modalContent.OpenComponent<Button>(79);
        modalContent.AddComponentParameter(80, "Color", ButtonColor.Primary);
        modalContent.AddComponentParameter(81, "Icon", "export");
        modalContent.AddComponentParameter(82, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
        {
          // The modal closes first; ExportLog is async void, so this handler returns while the
          // export continues.
          SettingsModal.IsActive = false;
          ExportLog();
        }));
        modalContent.AddAttribute(83, "ChildContent", (RenderFragment)(buttonContent => buttonContent.AddContent(84, (string)R["Button_Export"])));
        modalContent.CloseComponent();

        modalContent.OpenComponent<Button_Verify>(86);
        modalContent.AddComponentParameter(87, "Color", ButtonColor.Danger);
        modalContent.AddComponentParameter(88, "IsLeftMarginNeeded", true);
        modalContent.AddComponentParameter(89, "Icon", "delete");
        // The log is cleared only when Button_Verify raises OnVerify, not on a plain click.
        modalContent.AddComponentParameter(90, "OnVerify", EventCallback.Factory.Create(this, () =>
        {
          SettingsModal.IsActive = false;
          DropLog();
        }));
        modalContent.AddAttribute(91, "ChildContent", (RenderFragment)(buttonContent => buttonContent.AddContent(92, (string)R["Button_Delete"])));
        modalContent.CloseComponent();

        modalContent.CloseElement();
        modalContent.CloseElement();
        modalContent.CloseElement();
      }));
      builder.AddComponentReferenceCapture(93, value => SettingsModal = (ModalGeneric)value);
      builder.CloseComponent();
    }

    /// <summary>
    /// The collection handler is attached before the first lookup, so a service added later is
    /// still picked up; the explicit cast throws InvalidCastException if ExternalServices does not
    /// implement INotifyCollectionChanged.
    /// </summary>
    protected override void OnInitialized()
    {
      base.OnInitialized();

      // bind to change events
      ((INotifyCollectionChanged)ExternalConnectivityService.ExternalServices).CollectionChanged += ExternalServices_CollectionChanged;

      // initially resolve service
      UpdateService();
    }

    /// <summary>
    /// Only the first IMachineManagerCpc1 is considered. For example, if the first such manager has
    /// a null Logger and the second has one, the result is still no logger.
    /// </summary>
    private void UpdateService()
    {
      // Disposing the old subscriptions first stops a logger that is no longer shown from
      // triggering refreshes. When no logger is found, the disposed composite stays in the field,
      // and disposing it again has no further effect.
      subscriptionDisposable?.Dispose();

      var machineService = ExternalConnectivityService.ExternalServices.OfType<IMachineManagerCpc1>().FirstOrDefault();
      if (machineService != null && machineService.Logger != null)
      {
        machineEventLogger = machineService.Logger;
        subscriptionDisposable = new CompositeDisposable();
        // New and updated entries go to the same handler because either one only requires
        // re-reading the visible window.
        subscriptionDisposable.Add(machineEventLogger.UpdatedLogEntry.Subscribe(async logEntry => await Refresh(logEntry)));
        subscriptionDisposable.Add(machineEventLogger.NewLogEntry.Subscribe(async logEntry => await Refresh(logEntry)));
        subscriptionDisposable.Add(machineEventLogger.LogCleared.Subscribe(async unit => await LogCleared(unit)));
      }
      else
      {
        machineEventLogger = null;
      }
    }

    /// <summary>
    /// Runs on any add, remove or reset in the service collection. It re-resolves the logger and
    /// then reloads the table, so the table shows the new logger's entries or none.
    /// </summary>
    private async void ExternalServices_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
      UpdateService();

      if (logTable != null)
      {
        await logTable.RefreshDataAsync();
      }

      // These handlers are called from event sources rather than from a component callback, so the
      // re-render is dispatched through InvokeAsyncWithCulture.
      await InvokeAsyncWithCulture(StateHasChanged);
    }

    /// <summary>
    /// The entry argument is ignored; the visible window is re-read from the current logger.
    /// </summary>
    private async Task Refresh(LogEntry logEntry)
    {
      if (logTable != null)
      {
        await logTable.RefreshDataAsync();
      }

      await InvokeAsyncWithCulture(StateHasChanged);
    }

    private async Task LogCleared(Unit unit)
    {
      if (logTable != null)
      {
        await logTable.RefreshDataAsync();
      }

      await InvokeAsyncWithCulture(StateHasChanged);
    }

    /// <summary>
    /// Reverses OnInitialized. If the handler stayed attached, the service collection would keep
    /// referencing this component and would keep calling UpdateService after disposal.
    /// </summary>
    public override void Dispose()
    {
      ((INotifyCollectionChanged)ExternalConnectivityService.ExternalServices).CollectionChanged -= ExternalServices_CollectionChanged;
      subscriptionDisposable?.Dispose();
      base.Dispose();
    }

    /// <summary>
    /// With no logger, only the log line is written. The table does not update here but through the
    /// LogCleared subscription.
    /// </summary>
    public void DropLog()
    {
      if (Log.CheckLogLevel(LogLevel.Information))
      {
        Log.Write(LogLevel.Information, $"DELETE MachineLog");
      }
      machineEventLogger?.Clear();
    }

    /// <summary>
    /// Returns without doing anything when there is no logger or it holds no entries. Otherwise
    /// CheckFilename may change the name by reference for the temp directory, and a false result
    /// skips the export.
    /// </summary>
    public async void ExportLog()
    {
      if (machineEventLogger == null || machineEventLogger.GetCount() < 1)
      {
        return;
      }

      // ToList is called inside Task.Run below, so if this sequence is lazy it is enumerated on
      // the background thread.
      var logEntries = machineEventLogger.GetLogEntries(1);
      var dir = StoragePathProvider.TempPath;
      var file = "MachineLog";
      if (SheetML.CheckFilename(dir, ref file))
      {
        // The progress reporter is passed to the sheet writer, and the notification is closed once
        // the sheet has been written.
        var (notification, progress, _) = NotificationService.NotifyProgressSingle(this, (R["Button_Export"]), "", NotificationPriority.Info);
        try
        {
          // After the await, execution resumes here to close the notification and hand the
          // finished file to FileSaver.
          await Task.Run(() =>
          {
            var sheet = new SpreadSheet(System.IO.Path.Combine(dir, file));
            sheet.InsertListToNewSheet(logEntries.ToList(), null, null, progress);
            sheet.Close();
          });
        }
        catch (Exception ex)
        {
          if (Log.CheckLogLevel(LogLevel.Error))
          {
            // On failure the error is logged and the method returns, so FileSaver is not called
            // for a partial file.
            Log.Write(LogLevel.Error, "Export Machine log failed: ", ex.Message);
          }
          return;
        }
        notification.Close();
        await FileSaver.ExportFileAsync(System.IO.Path.Combine(dir, file));
      }
    }

    /// <summary>
    /// Answers the Virtualize request for a window: StartIndex and Count select the slice, and the
    /// returned total sizes the scroll area. For example, StartIndex 40 and Count 20 on a logger
    /// with 100 entries returns up to 20 entries and a total of 100.
    /// </summary>
    private ValueTask<ItemsProviderResult<LogEntry>> LoadLogEntries(ItemsProviderRequest request)
    {
      var logEntries = machineEventLogger?.GetLogEntries(request.StartIndex, request.Count).ToList();

      // With no logger, an empty list and a total of 0 are returned, which renders an empty table
      // instead of failing.
      if (logEntries == null)
      {
        logEntries = new();
      }

      return ValueTask.FromResult(new ItemsProviderResult<LogEntry>(logEntries, machineEventLogger?.GetCount() ?? 0));
    }
  }
}
