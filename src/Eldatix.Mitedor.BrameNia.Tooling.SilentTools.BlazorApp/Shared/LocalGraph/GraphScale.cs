namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared.LocalGraph
{
    /// <summary>
    /// Defines the available scale modes for graph rendering.
    /// </summary>
    public enum GraphScale
    {
        /// <summary>
        /// Linear scaling where data values are plotted at their actual positions.
        /// </summary>
        Linear,

        /// <summary>
        /// Logarithmic scaling that compresses the upper range of data values.
        /// </summary>
        Logarithmic,

        /// <summary>
        /// Power scaling that expands the lower range of data values.
        /// </summary>
        Power
    }
}
