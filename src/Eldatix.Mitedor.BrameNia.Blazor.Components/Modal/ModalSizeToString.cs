/*
 * Maps a ModalSize value to the CSS size class for the dialog div, with each string padded by
 * spaces so it can be concatenated between other classes.
 */
namespace Eldatix.Mitedor.BrameNia.Blazor.Components.Modal;

public class ModalSizeToString
{
    public static string Small => " modal-sm ";
    public static string Default => " ";
    public static string Large => " modal-lg ";
    public static string ExtraLarge => " modal-xl ";
    public static string ExtraExtraLarge => " modal-xxl ";
    public static string Fullscreen => " modal-fullscreen ";

    /// <summary>
    /// Any value without an arm, including Default, yields a single space and no size class; Large
    /// gives " modal-lg ".
    /// </summary>
    public static string GetString(ModalSize modalSize) => modalSize switch
    {
        ModalSize.Small => Small,
        ModalSize.Large => Large,
        ModalSize.ExtraLarge => ExtraLarge,
        ModalSize.ExtraExtraLarge => ExtraExtraLarge,
        ModalSize.Fullscreen => Fullscreen,
        _ => Default
    };
}
