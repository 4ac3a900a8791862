/*
 * Serves the root route by rendering the news feed next to an extra-large modal whose body is a
 * ScrollViewer pointed at "welcome". The modal is reached only through a component reference
 * captured during rendering. After a render, the shared AppState's IsFirstUse flag decides whether
 * the modal is opened automatically, which happens once per flag value.
 */
using Microsoft.JSInterop;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared;
using System.Reactive;
using System.Reactive.Subjects;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.SilentToolsPlus;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Modal;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.News;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.ToolSetup;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Data;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Markdown;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages;

[Route("/")]
public class Index : ComponentBase
{
   [Inject] AppState appState { get; set; }

   /// <summary>
   /// Assigned by the reference capture while rendering, so it is unset before the first render;
   /// OnAfterRender and the Dismiss callback read it afterwards.
   /// </summary>
   private ModalGeneric InfoModal;

   protected override void BuildRenderTree(RenderTreeBuilder builder)
   {
      builder.OpenComponent<NewsFeed>(0);
      builder.CloseComponent();
      builder.AddMarkupContent(1, "\r\n\r\n");
      builder.OpenComponent<ModalGeneric>(2);
      builder.AddComponentParameter(3, "IsCloseButtonHidden", false);
      builder.AddComponentParameter(4, "IsCancelButtonHidden", true);
      builder.AddComponentParameter(5, "IsVerifyButtonHidden", true);
      builder.AddComponentParameter(6, "ModalSize", ModalSize.ExtraLarge);
      builder.AddComponentParameter(7, "CssClass", "modal-height-fixed");
      builder.AddComponentParameter(8, "IsModalBodyNotUsed", true);
      builder.AddAttribute(9, "ChildContent", (RenderFragment)(modal =>
      {
         modal.OpenComponent<ScrollViewer>(10);
         // Closing goes through the captured reference rather than a bound parameter, so the modal
         // must have rendered before ScrollViewer can dismiss it.
         modal.AddComponentParameter(11, "Dismiss", EventCallback.Factory.Create(this, () =>
         {
            InfoModal.IsActive = false;
         }));
         modal.AddComponentParameter(12, "InfoFilePath", "welcome");
         modal.CloseComponent();
      }));
      builder.AddComponentReferenceCapture(13, component => InfoModal = (ModalGeneric)component);
      builder.CloseComponent();
   }

   protected override void OnAfterRender(bool firstRender)
   {
      base.OnAfterRender(firstRender);

      // The flag is cleared before the modal is activated, so later renders of this page do not
      // reopen it.
      if (appState.IsFirstUse)
      {
         appState.IsFirstUse = false;

         // IsActive is read before Activate, so a re-render is queued only when the modal goes
         // from closed to open.
         var isActive = InfoModal.IsActive;
         InfoModal?.Activate();

         if (!isActive)
         {
            InvokeAsync(StateHasChanged);
         }
      }
   }
}
