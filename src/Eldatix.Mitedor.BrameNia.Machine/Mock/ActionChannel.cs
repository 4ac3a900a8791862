/*
 * Pairs two indices, fixed by the constructor, with an action type and value that any holder may
 * overwrite.
 */
namespace Eldatix.Mitedor.BrameNia.Machine.Mock
{
    internal class ActionChannel
    {
        public ActionChannel(int index, int ackIndex)
        {
            Index = index;
            AckIndex = ackIndex;
        }

        public int Index { get; private set; }
        public int ActionType { get; set; }
        public int ActionValue { get; set; }
        public int AckIndex { get; private set; }
    }
}
