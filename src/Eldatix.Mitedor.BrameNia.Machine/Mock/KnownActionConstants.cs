/*
 * Action type codes that reuse the numbers in PredefinedActions; for example, Ping is 1 in both.
 */
namespace Eldatix.Mitedor.BrameNia.Machine.Mock
{
    internal static class KnownActionConstants
    {
        internal const int Ping = 1;
        internal const int ActiveToolLocation = 2;
        internal const int RequestActiveToolLocation = 3;
        internal const int MachineReset = 4;
        /// <summary>
        /// Here codes 17 and 18 have separate names, while PredefinedActions names only 17, as
        /// AxesMode.
        /// </summary>
        internal const int PositionModeActive = 17;
        internal const int SpeedModeActive = 18;
        internal const int RequestActiveMode = 19;
    }
}
