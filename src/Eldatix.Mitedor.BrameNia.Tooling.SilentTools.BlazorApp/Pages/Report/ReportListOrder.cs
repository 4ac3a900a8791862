namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Report
{
    /// <summary>
    /// Defines the ordering options for report listings.
    /// </summary>
    public enum ReportListOrder
    {
        /// <summary>
        /// Order by ID in ascending order.
        /// </summary>
        IdAscending,

        /// <summary>
        /// Order by ID in descending order.
        /// </summary>
        IdDescending,

        /// <summary>
        /// Order by creation date in ascending order.
        /// </summary>
        CreationDateAscending,

        /// <summary>
        /// Order by creation date in descending order.
        /// </summary>
        CreationDateDescending,

        /// <summary>
        /// Order by name in ascending order.
        /// </summary>
        NameAscending,

        /// <summary>
        /// Order by name in descending order.
        /// </summary>
        NameDescending
    }
}
