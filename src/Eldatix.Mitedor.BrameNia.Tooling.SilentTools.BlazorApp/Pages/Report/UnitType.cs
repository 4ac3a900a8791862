namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Report
{
    /// <summary>
    /// Describes the types of report units that exists.
    /// </summary>
    public enum UnitType
    {
        /// <summary>
        /// The report unit is of the type length.
        /// </summary>
        Length,

        /// <summary>
        /// The report unit is of the type temperature.
        /// </summary>
        Temperature,

        /// <summary>
        /// The report unit is of the type percentage.
        /// </summary>
        Percentage,

        /// <summary>
        /// The report unit is of the type force.
        /// </summary>
        Force,

        /// <summary>
        /// The report unit is of an unkown type.
        /// </summary>
        Unknown
    }
}
