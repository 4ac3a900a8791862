/*
 * Event arguments that carry a data model, and its optional connection id, through a
 * post-processing event. Handlers can take deferrals from a Nito.AsyncEx DeferralManager. The
 * raiser awaits WaitForDeferralsAsync so that asynchronous handlers finish, and any
 * IsMarkedForDeletion they set is final, before the model is used.
 */
using Nito.AsyncEx;
using Eldatix.Mitedor.BrameNia.Tooling.DataModel;

namespace Eldatix.Mitedor.BrameNia.ClientBackend
{
    /// <summary>
    /// Represents the arguments used for post-processing data models.
    /// </summary>
    public class PostProcessDataModelEventArgs : EventArgs, IDeferralSource
    {
        private readonly DeferralManager deferralManager = new();

        public PostProcessDataModelEventArgs(Guid? connectionId, BrameNiaDataModel dataModel)
        {
            // A null model is rejected, but the connection id may be null.
            DataModel = dataModel ?? throw new ArgumentNullException(nameof(dataModel));
            ConnectionId = connectionId;
        }

        public Guid? ConnectionId { get; set; }

        public BrameNiaDataModel DataModel { get; }

        public bool IsMarkedForDeletion { get; set; }

        /// <summary>
        /// Each deferral must be disposed, otherwise WaitForDeferralsAsync never completes.
        /// </summary>
        public IDisposable GetDeferral()
        {
            return deferralManager.DeferralSource.GetDeferral();
        }

        public Task WaitForDeferralsAsync()
        {
            return deferralManager.WaitForDeferralsAsync();
        }
    }
}
