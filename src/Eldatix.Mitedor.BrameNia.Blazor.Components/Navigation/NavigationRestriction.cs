namespace Eldatix.Mitedor.BrameNia.Blazor.Components.Navigation
{
    /// <summary>
    /// What <see cref="NavMenu"/> does with a navigation request (<see cref="NavigationControl.NavigationState"/>).
    /// </summary>
    public enum NavigationRestriction
    {
        /// <summary>Navigate at once.</summary>
        None,
        /// <summary>Ask the user to confirm first.</summary>
        Confirm,
        /// <summary>Do not navigate.</summary>
        Blocked
    }
}
