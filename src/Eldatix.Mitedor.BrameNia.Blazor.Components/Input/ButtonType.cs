namespace Eldatix.Mitedor.BrameNia.Blazor.Components.Input
{
    // Type attribute of the html button element.
    public enum ButtonType
    {
        Button,
        Submit,
        Reset
    }
}
