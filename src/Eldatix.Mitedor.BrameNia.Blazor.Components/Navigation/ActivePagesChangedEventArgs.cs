using System;

namespace Eldatix.Mitedor.BrameNia.Blazor.Components.Navigation
{
    /// <summary>
    /// <para>Event arguments for the event that handles update of active menu pages in the navigation bar such as application name, <see cref="NavMenu"/> items and others. <br />
    /// It will also post custom path that should be navigated to.</para>
    /// </summary>
    public class ActivePagesChangedEventArgs : EventArgs
    {
        /// <summary>
        /// custom navigation path relative to the base URL to navigate to after pages are updated. Skipped if empty
        /// </summary>
        public string NavigateTo { get; set; }
    }
}
