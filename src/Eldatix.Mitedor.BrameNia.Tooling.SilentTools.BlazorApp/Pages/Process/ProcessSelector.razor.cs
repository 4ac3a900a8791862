/*
 * Renders a preset picker: a drop-down of process metadata presets, edit and add buttons, and a
 * full-screen modal that hosts the preset editor. The current selection lives in the injected
 * ProcessMetadataService. The SelectedPresetId property reads it from the service, and on a change
 * it writes it back and raises SelectedPresetIdChanged to the parent. Edit and Add set
 * EditorPresetId before opening the modal. The editor's Done callback closes the modal and selects
 * the preset it returns.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Input;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Modal;
using Eldatix.Mitedor.BrameNia.ClientBackend.ProcessMetadata;
using LiteDB;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Process;

public class ProcessSelector : SubscribingComponent
{
    /// <summary>
    /// Compared against incoming values so the parent and service are only updated when the
    /// selection really changes, not when the same id is bound again.
    /// </summary>
    private string _SelectedPresetId = string.Empty; // Last known selection

    [Parameter] public EventCallback<ObjectId?> SelectedPresetIdChanged { get; set; }

    private string SelectedPresetId // Two-way binder
    {
        // Reads the service rather than the backing field, so a selection changed elsewhere
        // appears on the next render; the empty string matches the blank option's value.
        get => MetadataService.SelectedPreset?.Id.ToString() ?? string.Empty;
        set
        {
            // Setting the id that was last seen does nothing, e.g. EditDone returning the already
            // selected preset raises no event.
            if ( _SelectedPresetId != value )
            {
                _SelectedPresetId = value;

                if ( string.IsNullOrEmpty( value ) ) // No selection
                {
                    // The parent is notified before the service is cleared, and the returned task
                    // is not awaited.
                    SelectedPresetIdChanged.InvokeAsync( null );
                    MetadataService.SelectedPreset = null;
                }
                else
                {
                    // The value comes from an option whose value is a preset id string, so it
                    // parses back into the same ObjectId.
                    var presetId = new ObjectId( value );
                    SelectedPresetIdChanged.InvokeAsync( presetId );
                    MetadataService.SelectedPreset = MetadataService.GetPreset( presetId );
                }
            }
        }
    }

    protected override void BuildRenderTree( RenderTreeBuilder builder )
    {
        builder.OpenElement( 0, "div" );
        builder.AddAttribute( 1, "class", "input-group" );

        // Preset drop-down
        builder.OpenElement( 2, "select" );
        builder.AddAttribute( 3, "id", "processSelector" );
        builder.AddAttribute( 4, "class", "form-select" );
        builder.AddAttribute( 5, "value", BindConverter.FormatValue( SelectedPresetId ) );
        builder.AddAttribute( 6, "onchange", EventCallback.Factory.CreateBinder( this, value => SelectedPresetId = value, SelectedPresetId ) );
        // Tells the renderer the browser changes the value attribute through onchange, so the
        // rendered value stays in step with the binder.
        builder.SetUpdatesAttributeName( "value" );
        // With zero presets the select has no options at all, not even the blank one.
        if ( MetadataService.PresetCount > 0 )
        {
            builder.OpenElement( 7, "option" );
            // An empty value binds back as the empty string, which the setter treats as clearing
            // the selection.
            builder.AddAttribute( 8, "value" );
            builder.AddContent( 9, (string)R["Metadata_NoPresetSelected"] );
            builder.CloseElement();

            foreach ( var preset in MetadataService.GetPresets( 1 ) )
            {
                builder.OpenElement( 10, "option" );
                builder.AddAttribute( 11, "value", preset.Id.ToString() );
                builder.AddContent( 12, preset.ProcessId );
                builder.AddContent( 13, " " );
                builder.AddContent( 14, preset.Name );
                builder.CloseElement();
            }
        }
        builder.CloseElement();
        builder.AddMarkupContent( 15, "\n    " );

        // Edit button
        builder.OpenComponent<Button>( 16 );
        builder.AddComponentParameter( 17, "Color", ButtonColor.Secondary );
        // Kept disabled without a selection because EditPreset parses SelectedPresetId into an
        // ObjectId.
        builder.AddComponentParameter( 18, "disabled", string.IsNullOrEmpty( SelectedPresetId ) );
        builder.AddComponentParameter( 19, "onclick", EventCallback.Factory.Create<MouseEventArgs>( this, EditPreset ) );
        builder.AddAttribute( 20, "ChildContent", (RenderFragment)( content => content.AddMarkupContent( 21, "<span class=\"material-icons\">\n            edit\n        </span>" ) ) );
        builder.CloseComponent();
        builder.AddMarkupContent( 22, "\n    " );

        // Add button
        builder.OpenComponent<Button>( 23 );
        builder.AddComponentParameter( 24, "Color", ButtonColor.Secondary );
        builder.AddComponentParameter( 25, "onclick", EventCallback.Factory.Create<MouseEventArgs>( this, AddPreset ) );
        builder.AddAttribute( 26, "ChildContent", (RenderFragment)( content => content.AddMarkupContent( 27, "<span class=\"material-icons\">\n            add\n        </span>" ) ) );
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent( 28, "\n\n" );

        // Editor modal
        builder.OpenComponent<ModalGeneric>( 29 );
        builder.AddComponentParameter( 30, "IsCancelButtonHidden", true );
        builder.AddComponentParameter( 31, "IsVerifyButtonHidden", true );
        builder.AddComponentParameter( 32, "ModalSize", ModalSize.Fullscreen );
        builder.AddComponentParameter( 33, "CssClass", "fullscreenspacer" );
        builder.AddComponentParameter( 34, "IsLightDismissEnabled", false );
        builder.AddComponentParameter( 35, "TextTitle", (string)R["Metadata_Preset"] );
        builder.AddAttribute( 36, "ChildContent", (RenderFragment)( content =>
        {
            content.OpenComponent<ProcessMetadataPresetEditor>( 37 );
            content.AddComponentParameter( 38, "Done", EventCallback.Factory.Create<ObjectId?>( this, EditDone ) );
            // The modal content is rebuilt on each render, so the editor receives whatever id
            // EditPreset or AddPreset set last.
            content.AddComponentParameter( 39, "PresetId", EditorPresetId );
            content.CloseComponent();
        } ) );
        // SelectorModal stays null until this capture runs after rendering; the null-conditional
        // calls skip Activate and Close until then.
        builder.AddComponentReferenceCapture( 40, modal => SelectorModal = (ModalGeneric)modal );
        builder.CloseComponent();
    }

    protected override void OnInitialized()
    {
        base.OnInitialized();
        // Seeds the last-known value so the first bind of the current selection is not taken as a
        // change.
        _SelectedPresetId = SelectedPresetId; // Get value from singleton MetaDataService
    }

    private void EditPreset()
    {
        // Relies on a non-empty selection, which the disabled state of the edit button ensures.
        EditorPresetId = new ObjectId( SelectedPresetId );
        SelectorModal?.Activate();
    }

    private void AddPreset()
    {
        EditorPresetId = null; // Empty means new preset
        SelectorModal?.Activate();
    }

    #region DataModel modal

    private ModalGeneric? SelectorModal { get; set; }
    private ObjectId? EditorPresetId { get; set; }

    private void EditDone( ObjectId? presetId )
    {
        SelectorModal?.Close();

        // A null id leaves the current selection as it was.
        if ( presetId != null )
        {
            // Goes through the setter, so the service and the parent are both updated with the
            // returned preset.
            SelectedPresetId = presetId.ToString(); // Ensure to select new preset
        }
    }

    #endregion

    [Inject] private ProcessMetadataService MetadataService { get; set; } = default!;
}
