namespace Eldatix.Mitedor.BrameNia.Blazor.Components.Input
{
    // Colour of a button; the name is the Bootstrap colour class ("btn-primary", "text-secondary").
    // none (the default) renders no colour class.
    public enum ButtonColor
    {
        none,
        primary,
        secondary,
        tertiary,
        success,
        danger,
        warning,
        info,
        light
    }
}
