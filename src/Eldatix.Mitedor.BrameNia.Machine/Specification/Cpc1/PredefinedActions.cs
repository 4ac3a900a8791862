/*
 * Public integer action type codes; they are not in numeric order, and the request codes 3 and 19
 * come last.
 */
namespace Eldatix.Mitedor.BrameNia.Machine.Specification.Cpc1
{
    public static class PredefinedActions
    {
        public const int Ping = 1;
        public const int ActiveToolId = 2;
        public const int MachineReset = 4;
        public const int AxesMode = 17;

        public const int RequestActiveToolId = 3;
        public const int RequestAxesMode = 19;
    }
}
