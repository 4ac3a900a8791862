using System;
using TORRELIO.Abcc.Host.enums;

namespace TORRELIO.Abcc.Host.abcc
{
    /// <summary>
    /// Passes arguments for the Abcc.StateChanged event.
    /// </summary>
    public class AbccStateChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Gets the current state.
        /// </summary>
        public State CurrentState {
            get;
            private set;
        }

        /// <summary>
        /// Gets the previous state.
        /// </summary>
        public State PreviousState {
            get;
            private set;
        }

        public AbccStateChangedEventArgs(State currentState, State previousState) {
            CurrentState = currentState;
            PreviousState = previousState;
        }
    }
} // namespace TORRELIO.Abcc.Host.abcc
