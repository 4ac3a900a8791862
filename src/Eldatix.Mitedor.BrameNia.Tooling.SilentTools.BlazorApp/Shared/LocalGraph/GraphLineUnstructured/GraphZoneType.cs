namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared.LocalGraph.GraphLineUnstructured
{
    /// <summary>
    /// Defines the types of graph zones with corresponding visual styling.
    /// </summary>
    public enum GraphZoneType
    {
        /// <summary>
        /// Primary themed zone with blue background.
        /// </summary>
        Primary = 0,
        /// <summary>
        /// Secondary themed zone with purple/gray background.
        /// </summary>
        Secondary = 1,
        /// <summary>
        /// Success themed zone with green background.
        /// </summary>
        Success = 2,
        /// <summary>
        /// Informational themed zone with cyan background.
        /// </summary>
        Info = 3,
        /// <summary>
        /// Warning themed zone with yellow background.
        /// </summary>
        Warning = 4,
        /// <summary>
        /// Danger themed zone with red background.
        /// </summary>
        Danger = 5,
        /// <summary>
        /// Light themed zone with light background.
        /// </summary>
        Light = 6,
        /// <summary>
        /// Dark themed zone with dark background.
        /// </summary>
        Dark = 7,
    }
}
