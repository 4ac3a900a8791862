namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared
{
    /// <summary>
    /// Describes the list item color
    /// </summary>
    public enum ItemColor
    {
        /// <summary>
        /// The list item is not colored
        /// </summary>
        Undefined = 0,

        /// <summary>
        /// primary
        /// </summary>
        primary = 1,

        /// <summary>
        /// secondary
        /// </summary>
        secondary,

        /// <summary>
        /// info
        /// </summary>
        info,

        /// <summary>
        /// danger
        /// </summary>
        danger,

        /// <summary>
        /// warning
        /// </summary>
        warning,

        /// <summary>
        /// light
        /// </summary>
        light,

        /// <summary>
        /// dark
        /// </summary>
        dark,

        /// <summary>
        /// success
        /// </summary>
        success,

        /// <summary>
        /// The color of the list item is based on the color defined in the IDashboardItem object
        /// </summary>
        defaultForItem
    }
}
