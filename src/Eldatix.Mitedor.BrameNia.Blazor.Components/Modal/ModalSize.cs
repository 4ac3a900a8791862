namespace Eldatix.Mitedor.BrameNia.Blazor.Components.Modal;

// Width of a modal dialog; see ModalSizeToString for the css class of each.
public enum ModalSize
{
    Default,
    Small,
    Large,
    ExtraLarge,
    ExtraExtraLarge,
    Fullscreen
}
