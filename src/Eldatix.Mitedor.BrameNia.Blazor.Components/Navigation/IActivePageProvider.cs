using System;
using System.Collections.Generic;

namespace Eldatix.Mitedor.BrameNia.Blazor.Components.Navigation
{
    /// <summary>
    /// Provides the pages that <see cref="NavMenu"/> shows, and tells when they change.
    /// </summary>
    public interface IActivePageProvider
    {
        event EventHandler<ActivePagesChangedEventArgs> ActivePagesChanged;

        IEnumerable<INavMenuItem> GetTopMenuItems();

        IEnumerable<INavMenuItem> GetBottomMenuItems();

        /// <summary>
        /// Builds the menu items anew and raises <see cref="ActivePagesChanged"/>; <paramref name="navigateTo"/> is handed on in its arguments.
        /// </summary>
        void ChangeActivePages(string navigateTo = "");
    }
}
