namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.ToolStatusChecker
{
    /// <summary>
    /// Describes the current state of the temperature
    /// </summary>
    public enum ToolCheckTemperatureState
    {
        /// <summary>
        /// The temperature is stabile
        /// </summary>
        Stabile = 0,

        /// <summary>
        /// The temperature is mostly stabile but has had changes earlier
        /// </summary>
        MostlyStabile,

        /// <summary>
        /// The temperature is trending up 
        /// </summary>
        TrendingUpp,

        /// <summary>
        /// The temperature is trending down
        /// </summary>
        TrendingDown,

        /// <summary>
        /// No trend measured yet
        /// </summary>
        Undefined
    }
}
