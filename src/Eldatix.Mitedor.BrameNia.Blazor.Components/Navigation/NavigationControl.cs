namespace Eldatix.Mitedor.BrameNia.Blazor.Components.Navigation
{
    /// <summary>
    /// <para><see cref="NavigationControl"/> is a class that holds the current <see cref="NavigationRestriction"/> state</para>
    /// <para>This class is injected into <see cref="NavMenu"/> as a service. Developer can inject it as well and change the state. When <see cref="NavigationRestriction.Blocked"/> state is set, <see cref="NavMenu"/> component will not navigate to the new location, otherwise it will follow the set restriction.</para>
    /// </summary>
    public class NavigationControl
    {
        /// <summary>
        /// <see cref="NavigationRestriction"/> value that is used by <see cref="NavMenu"/> to decide what to do with the navigation request.
        /// </summary>
        public NavigationRestriction NavigationState { get; set; }
    }
}
