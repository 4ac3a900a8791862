using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Markdown;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Modal;

namespace Eldatix.Mitedor.BrameNia.Blazor.Components
{
    /// <summary>
    /// Tile is a component to display a tile with a title and a content. Commonly implemented via TileContainer component.
    /// </summary>
    public class Tile : ComponentBase
    {
        /// <summary>
        /// Unique identifier of the tile
        /// </summary>
        [Parameter] public string Id { get; set; }

        /// <summary>
        /// Css class of the tile title
        /// </summary>
        [Parameter] public string TitleCss { get; set; } = string.Empty;

        /// <summary>
        /// Title of the tile
        /// </summary>
        [Parameter] public string Title { get; set; }

        /// <summary>
        /// ChildContent is the content of the tile
        /// </summary>
        [Parameter] public RenderFragment ChildContent { get; set; }

        // Additional css classes of the tile
        private string _CssClass;

        /// <summary>
        /// CssClass is the css class for the tile
        /// By default, "card shadow-sm card-body", but in case it is overridden, these classes will be prepend before it.
        /// </summary>
        [Parameter]
        public string CssClass
        {
            get { return "card shadow-sm card-body " + _CssClass; }
            set { _CssClass = value; }
        }

        /// <summary>
        /// <para><see cref="InfoURL"/> is the parameter that specifies the path to the markdown file that will be displayed in the pop-up window when user clicks on the info icon.</para>
        /// <para>Supported path format is: "[PackageId]:[FolderPath][FileName].[MdExtension]"</para>
        /// <para>Note: this <see cref="InfoURL"/> parameter will be used together with <see cref="Modal.ModalGeneric"/> and <see cref="Markdown.ScrollViewer"/> components. So please review their documentation to see what is needed from their side to get the proper support on markdown rendering and troubleshooting.</para>
        /// </summary>
        [Parameter]
        public string InfoURL { get; set; }

        /// <summary>
        /// Page number of the info content; the first page is '0'.
        /// </summary>
        [Parameter] public int InfoPageNumber { get; set; } = -1;

        // If the tile is visible or not
        private bool _IsVisible = true;

        /// <summary>
        /// Make the tile visible or not (Visible by defaut)
        /// </summary>
        [Parameter]
        public bool IsVisible
        {
            get { return _IsVisible; }
            set
            {
                if (value != _IsVisible)
                {
                    _IsVisible = value;
                }
            }
        }

        /// <summary>
        /// <para>Event callback for edit action</para>
        /// <para>If its falsy, the edit icon will not be visible</para>
        /// </summary>
        [Parameter]
        public EventCallback EditEvent { get; set; }

        /// <summary>
        /// Event callback for the optional card button
        /// </summary>
        [Parameter]
        public EventCallback AuxEvent { get; set; }

        /// <summary>
        /// Provide optional card button icon name
        /// </summary>
        [Parameter]
        public string AuxIcon { get; set; }

        /// <summary>
        /// Reference of ModalGeneric instance
        /// </summary>
        public ModalGeneric InfoModal { get; set; }

        // default duration: 0.3
        private const double DefaultDuration = 0.3;

        /// <summary>
        /// Renders the tile with its icon bar, title, content and the info modal
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "id", Id);
            builder.AddAttribute(2, "class", CssClass + (IsVisible ? "" : " d-none"));
            builder.AddAttribute(3, "b-jafxcmyf6r");

            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "position-absolute infoIconBar");
            builder.AddAttribute(6, "b-jafxcmyf6r");
            if (AuxEvent.HasDelegate && !string.IsNullOrEmpty(AuxIcon))
            {
                builder.OpenElement(7, "span");
                builder.AddAttribute(8, "class", "material-icons md-20 p-2");
                builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AuxEvent.InvokeAsync()));
                builder.AddAttribute(10, "b-jafxcmyf6r");
                builder.AddContent(11, AuxIcon);
                builder.CloseElement();
            }
            if (EditEvent.HasDelegate)
            {
                builder.OpenElement(12, "span");
                builder.AddAttribute(13, "class", "material-icons md-20 p-2 " + (AuxEvent.HasDelegate && !string.IsNullOrEmpty(AuxIcon) ? "ps-1" : string.Empty) + " " + (!string.IsNullOrEmpty(InfoURL) ? "pe-1" : string.Empty));
                builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditEvent.InvokeAsync()));
                builder.AddAttribute(15, "b-jafxcmyf6r");
                builder.AddMarkupContent(16, "\r\n                edit\r\n            ");
                builder.CloseElement();
            }
            if (!string.IsNullOrEmpty(InfoURL))
            {
                builder.OpenElement(17, "span");
                builder.AddAttribute(18, "class", "material-icons md-20 p-2");
                builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { InfoModal?.Activate(); }));
                builder.AddAttribute(20, "b-jafxcmyf6r");
                builder.AddMarkupContent(21, "\r\n                info\r\n            ");
                builder.CloseElement();
            }
            builder.CloseElement();

            if (!string.IsNullOrEmpty(Title))
            {
                builder.OpenElement(22, "h5");
                builder.AddAttribute(23, "class", "text-uppercase pe-5 tileTitle " + TitleCss);
                builder.AddAttribute(24, "b-jafxcmyf6r");
                builder.AddContent(25, Title);
                builder.CloseElement();
            }
            builder.AddContent(26, ChildContent);
            builder.CloseElement();

            if (!string.IsNullOrEmpty(InfoURL))
            {
                builder.OpenComponent<ModalGeneric>(27);
                builder.AddComponentParameter(28, "IsCloseButtonHidden", false);
                builder.AddComponentParameter(29, "IsCancelButtonHidden", true);
                builder.AddComponentParameter(30, "IsVerifyButtonHidden", true);
                builder.AddComponentParameter(31, "ModalSize", ModalSize.ExtraExtraLarge);
                builder.AddComponentParameter(32, "CssClass", "modal-height-fixed");
                builder.AddComponentParameter(33, "IsModalBodyNotUsed", true);
                builder.AddAttribute(34, "ChildContent", (RenderFragment)(modalBuilder =>
                {
                    if (InfoModal.IsActive)
                    {
                        modalBuilder.OpenComponent<ScrollViewer>(35);
                        modalBuilder.AddComponentParameter(36, "Dismiss", EventCallback.Factory.Create(this, () => { InfoModal.IsActive = false; }));
                        modalBuilder.AddComponentParameter(37, "InfoFilePath", InfoURL);
                        modalBuilder.CloseComponent();
                    }
                }));
                builder.AddComponentReferenceCapture(38, value => InfoModal = (ModalGeneric)value);
                builder.CloseComponent();
            }
        }
    }
}
