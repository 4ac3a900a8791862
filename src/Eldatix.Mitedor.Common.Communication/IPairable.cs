namespace Eldatix.Mitedor.Common.Communication
{
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Managed pairing on a local connection.
    /// </summary>
    public interface IPairable
    {
        /// <summary>
        /// Gets a value indicating whether this instance is paired.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is paired; otherwise, <c>false</c>.
        /// </value>
        bool IsPaired { get; }

        /// <summary>
        /// Gets a value indicating whether this instance can pair.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance can pair; otherwise, <c>false</c>.
        /// </value>
        bool CanPair { get; }

        /// <summary>
        /// Pairs the asynchronous.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <param name="pinCodes">Pin codes (not required for some protocols).</param>
        /// <returns>Task for DevicePairingManaged</returns>
        Task PairAsync(CancellationToken cancellationToken = default, params string[] pinCodes);

        /// <summary>
        /// Unpairs the asynchronous.
        /// </summary>
        /// <returns>Task for DevicePairingManaged</returns>
        Task UnpairAsync();

        /// <summary>
        /// Sets the default pin codes.
        /// </summary>
        /// <param name="pinCodes">The pin codes.</param>
        void SetDefaultPinCodes(params string[] pinCodes);
    }
}
