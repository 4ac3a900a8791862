namespace Eldatix.Mitedor.BrameNia.Blazor.Components.Input
{
    // Colour of a button; in lower case the name is the Bootstrap colour class ("btn-primary", "text-secondary").
    // None (the default) renders no colour class.
    public enum ButtonColor
    {
        None,
        Primary,
        Secondary,
        Tertiary,
        Success,
        Danger,
        Warning,
        Info,
        Light
    }
}
