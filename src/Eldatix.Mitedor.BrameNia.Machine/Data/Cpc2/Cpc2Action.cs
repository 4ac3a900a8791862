using System;
using Eldatix.Mitedor.BrameNia.Machine.Cpc2;

namespace Eldatix.Mitedor.BrameNia.Machine.Data.Cpc2
{
    /// <summary>
    /// An action type that the CPC2 data handler accepts from the machine: its optional value check and the subject
    /// that hands each request on to its subscribers.
    /// </summary>
    internal class Cpc2Action(ushort actionType, Func<int, bool>? isValidValue)
    {
        public ushort ActionType { get; } = actionType;

        public Func<int, bool>? IsValidValue { get; } = isValidValue;

        public CountSubject<Cpc2ActionRequest> ActionSubject { get; } = new();
    }
}
