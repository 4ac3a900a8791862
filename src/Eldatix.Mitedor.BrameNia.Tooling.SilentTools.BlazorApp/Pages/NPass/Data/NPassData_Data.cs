/*
 * State container that NPassData wraps; PassHistory starts as an empty collection, so handlers can
 * be attached to a fresh instance at once.
 */
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.NPass.Data
{
    public class NPassData_Data
    {
        public virtual NPassSettings Settings { get; set; }
        public virtual NPassSetup_Data Setup { get; set; }
        public virtual NPassProgressState ProgressState { get; set; }
        public virtual ObservableCollection<NPassPass> PassHistory { get; set; } = new ObservableCollection<NPassPass>();
    }
}
