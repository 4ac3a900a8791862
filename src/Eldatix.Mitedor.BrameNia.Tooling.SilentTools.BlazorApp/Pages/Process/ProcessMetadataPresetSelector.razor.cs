/*
 * Lets the user choose a process metadata preset from a virtualized list of cards, create or edit
 * presets in an embedded editor, delete them, and confirm the choice. Rendering shows either the
 * editor or the list with its buttons, depending on isEditorOpen. Card and button callbacks only
 * change the local fields selectedId, editId and isEditorOpen, and Blazor re-renders after each
 * one. The chosen id is written to the service's SelectedPreset only when OK is pressed, and then
 * Done is raised; Cancel raises Done without writing anything.
 */
using LiteDB;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Input;
using Eldatix.Mitedor.BrameNia.ClientBackend.ProcessMetadata;
using Eldatix.Mitedor.Common.Localization;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Process;

public class ProcessMetadataPresetSelector : ComponentBase
{
    /// <summary>
    /// Raised by both Cancel and OK, so the parent cannot tell them apart from this callback alone.
    /// </summary>
    [Parameter] public EventCallback Done { get; set; }

    protected override void BuildRenderTree( RenderTreeBuilder builder )
    {
        // The early return replaces the list and every button with the editor until EditPresetDone
        // clears the flag.
        if ( isEditorOpen ) // Show editor instead of list
        {
            builder.OpenComponent<ProcessMetadataPresetEditor>( 0 );
            // Null here means a new preset is being created, since CreateNewPreset sets editId to
            // null before opening the editor.
            builder.AddComponentParameter( 1, "PresetId", editId );
            // EditPresetDone ignores the ObjectId it receives and only closes the editor.
            builder.AddComponentParameter( 2, "Done", EventCallback.Factory.Create<ObjectId>( this, EditPresetDone ) );
            builder.CloseComponent();
            return;
        }

        // Create button
        builder.OpenElement( 3, "div" );
        builder.AddAttribute( 4, "class", "text-end" );
        builder.OpenComponent<Button>( 5 );
        builder.AddComponentParameter( 6, "Color", ButtonColor.Primary );
        builder.AddComponentParameter( 7, "Icon", "add" );
        builder.AddComponentParameter( 8, "onclick", EventCallback.Factory.Create<MouseEventArgs>( this, CreateNewPreset ) );
        builder.AddAttribute( 9, "ChildContent", (RenderFragment)( content => content.AddContent( 10, (string)R["Button_CreateNew"] ) ) );
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent( 11, "\n    " );

        // Preset cards
        builder.OpenElement( 12, "div" );
        builder.AddAttribute( 13, "class", "row" );
        builder.OpenComponent<Virtualize<ProcessMetadataPreset>>( 14 );
        // Virtualize calls LoadPresets only for the window of items it needs to display.
        builder.AddComponentParameter( 15, "ItemsProvider", new ItemsProviderDelegate<ProcessMetadataPreset>( LoadPresets ) );
        builder.AddComponentParameter( 16, "ChildContent", (RenderFragment<ProcessMetadataPreset>)( preset => card =>
        {
            card.OpenElement( 17, "div" );
            card.AddAttribute( 18, "class", "col-sm-6 col-md-4 col-xl-3" );
            card.OpenComponent<ProcessCard>( 19 );
            card.AddComponentParameter( 20, "Preset", preset );
            // Evaluated on every render, so the card picked in SelectPreset shows as highlighted
            // on the re-render that follows the callback.
            card.AddComponentParameter( 21, "IsSelected", preset.Id == selectedId );
            card.AddComponentParameter( 22, "OnSelect", EventCallback.Factory.Create<ProcessMetadataPreset>( this, SelectPreset ) );
            card.AddComponentParameter( 23, "OnDelete", EventCallback.Factory.Create<ProcessMetadataPreset>( this, DeletePreset ) );
            card.AddComponentParameter( 24, "OnEdit", EventCallback.Factory.Create<ProcessMetadataPreset>( this, EditPreset ) );
            // Keying by Id keeps each card component tied to its preset when items shift after a
            // delete or a scroll.
            card.SetKey( preset.Id );
            card.CloseComponent();
            card.CloseElement();
        } ) );
        // Keeps the Virtualize instance so DeletePreset can make it fetch its items again.
        builder.AddComponentReferenceCapture( 42, r => presetList = (Virtualize<ProcessMetadataPreset>)r );
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent( 25, "\n    " );

        // Cancel and OK buttons
        builder.OpenElement( 26, "div" );
        builder.AddAttribute( 27, "class", "text-end" );
        builder.OpenComponent<Button>( 28 );
        builder.AddComponentParameter( 29, "Color", ButtonColor.Secondary );
        builder.AddComponentParameter( 30, "Icon", "close" );
        // Leaves the service's SelectedPreset unchanged.
        builder.AddComponentParameter( 31, "onclick", EventCallback.Factory.Create<MouseEventArgs>( this, Done ) );
        builder.AddAttribute( 32, "ChildContent", (RenderFragment)( content => content.AddContent( 33, (string)R["Button_Cancel"] ) ) );
        builder.CloseComponent();
        builder.AddMarkupContent( 34, "\n        " );
        builder.OpenComponent<Button>( 35 );
        builder.AddComponentParameter( 36, "Color", ButtonColor.Primary );
        builder.AddComponentParameter( 37, "Icon", "check" );
        // Disabled while nothing is selected, or while the selected id no longer resolves to a
        // preset through GetPreset.
        builder.AddComponentParameter( 38, "IsDisabled", selectedId == null || MetadataService.GetPreset( selectedId ) == null );
        builder.AddComponentParameter( 39, "onclick", EventCallback.Factory.Create<MouseEventArgs>( this, SaveSelectedPresetAsync ) );
        builder.AddAttribute( 40, "ChildContent", (RenderFragment)( content => content.AddContent( 41, (string)R["Button_OK"] ) ) );
        builder.CloseComponent();
        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        base.OnInitialized();
        // Starts with the service's current preset marked, or with nothing if the service has no
        // selection.
        selectedId = MetadataService.SelectedPreset?.Id;
    }

    private void SelectPreset( ProcessMetadataPreset preset )
    {
        // Changes only local state; the service sees it only when OK is pressed.
        selectedId = preset.Id;
    }

    private void DeletePreset( ProcessMetadataPreset preset )
    {
        // selectedId is left as it is; the OK button's GetPreset check covers a selection that
        // points to a deleted preset.
        MetadataService.DeletePreset( preset );
        // The refresh runs without being awaited, and it is skipped if the list reference has not
        // been captured yet.
        _ = presetList?.RefreshDataAsync();
    }

    private void EditPreset( ProcessMetadataPreset preset )
    {
        editId = preset.Id;
        isEditorOpen = true;
    }

    private void EditPresetDone()
    {
        editId = null;
        isEditorOpen = false;
    }

    private ObjectId? selectedId;
    private ObjectId? editId;
    private bool isEditorOpen;
    private Virtualize<ProcessMetadataPreset>? presetList;

    [Inject] private ILocalizer R { get; set; } = default!;
    [Inject] private ProcessMetadataService MetadataService { get; set; } = default!;

    private void CreateNewPreset()
    {
        editId = null;
        isEditorOpen = true;
    }

    #region List navigation

    private ValueTask<ItemsProviderResult<ProcessMetadataPreset>> LoadPresets( ItemsProviderRequest request )
    {
        // The start index and count come directly from Virtualize's request.
        var presets = MetadataService.GetPresets( request.StartIndex, request.Count, 1 );
        // PresetCount is reported as the total, which Virtualize uses to size the scrollable area.
        return ValueTask.FromResult( new ItemsProviderResult<ProcessMetadataPreset>( presets, MetadataService.PresetCount ) );
    }

    #endregion

    #region Button Events

    private async Task SaveSelectedPresetAsync()
    {
        // The null-forgiving operator relies on OK being disabled while selectedId is null.
        MetadataService.SelectedPreset = MetadataService.GetPreset( selectedId! ); // Update selected preset

        await Done.InvokeAsync(); // Indicate that we are done
    }

    #endregion
}
