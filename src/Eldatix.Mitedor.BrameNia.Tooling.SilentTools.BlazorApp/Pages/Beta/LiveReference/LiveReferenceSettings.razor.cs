/*
 * Code-behind for a settings form that edits a copy of the live reference preferences and writes
 * it back only on save. OnParametersSet builds the copy, a highlight flag for the visual mode and
 * a fresh edit context. SaveAsync then copies the values onto UISettings and reports the outcome
 * through Done.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Input;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Beta.LiveReference;
public partial class LiveReferenceSettings
{
   private LiveReferencePreferences configModel = new();
   private EditContext UiEditContext;
   private ValidationMessageStore messageStore;
   private bool highlight;

   [Parameter] public LiveReferencePreferences UISettings { get; set; }
   [Parameter, EditorRequired] public EventCallback<bool> Done { get; set; }

   protected override void OnParametersSet()
   {
       base.OnParametersSet();
       if (UISettings is not null)
       {
           // Copying means UISettings is untouched unless SaveAsync runs.
           configModel = new()
           {
               VisualMode = UISettings.VisualMode,
               AutoTrackEnabled = UISettings.AutoTrackEnabled,
               ToleranceWidth = UISettings.ToleranceWidth,
           };
           // The two visual modes are held as one bool: true saves as BackgroundStrips, false as
           // BoundViolation.
           highlight = (configModel.VisualMode == VisualCueMode.BackgroundStrips);
       }
       UiEditContext = new(configModel);
       UiEditContext.SetFieldCssClassProvider(new BootstrapFieldClassProvider());
       UiEditContext.OnValidationRequested += HandleValidationRequested;
       messageStore = new(UiEditContext);
   }
   private async Task SaveAsync()
   {
       // Without settings there is nothing to write, so Done receives false.
       if (UISettings is null)
       {
           await Done.InvokeAsync(false);
           return;
       }

       UISettings.VisualMode = highlight ? VisualCueMode.BackgroundStrips : VisualCueMode.BoundViolation;
       UISettings.AutoTrackEnabled = configModel.AutoTrackEnabled;
       UISettings.ToleranceWidth = configModel.ToleranceWidth;
       await Done.InvokeAsync(true);
   }

   private void HandleValidationRequested(object sender, ValidationRequestedEventArgs args)
   {
       // Drops earlier messages before each validation pass.
       messageStore?.Clear();
   }

   public override void Dispose()
   {
       // Detaches the handler so the edit context no longer calls into a disposed component.
       if (UiEditContext is not null)
           UiEditContext.OnValidationRequested -= HandleValidationRequested;
       base.Dispose();
   }
}
