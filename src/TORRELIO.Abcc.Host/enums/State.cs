/*
 * Closed set of states, each an id with a display name, whose private constructor limits instances
 * to the seven static fields. A received id is mapped back with GetById, and a state converts
 * implicitly to byte or string; unlike DataType and ErrorCode there is no int conversion.
 */
using System;
using System.Collections.Generic;

namespace TORRELIO.Abcc.Host.enums
{
    public class State
    {
        private readonly int id;
        private readonly string name;

        private State(int id, string name)
        {
            this.id = id;
            this.name = name;
        }

        public static readonly State Setup = new State(0x00, "Setup");
        public static readonly State NwInit = new State(0x01, "Network init");
        public static readonly State WaitProcess = new State(0x02, "Wait process");
        public static readonly State Idle = new State(0x03, "Idle");
        public static readonly State ProcessActive = new State(0x04, "Process active");
        public static readonly State Error = new State(0x05, "Error");
        /// <summary>
        /// Id 0x06 is skipped, so GetById(6) throws ArgumentException while GetById(7) returns
        /// Exception.
        /// </summary>
        public static readonly State Exception = new State(0x07, "Exception");

        /// <summary>
        /// Lets string formatting and concatenation show the name, e.g. "Network init" for NwInit,
        /// without the implicit conversion.
        /// </summary>
        public override string ToString()
        {
            return name;
        }

        public static implicit operator string(State state)
        {
            if (state == null) throw new ArgumentNullException("state");
            return state.name;
        }

        /// <summary>
        /// Casting the int id to byte is lossless for the ids 0x00 to 0x07 used here.
        /// </summary>
        public static implicit operator byte(State state)
        {
            if (state == null) throw new ArgumentNullException("state");
            return (byte)state.id;
        }

        public static State GetById(int id)
        {
            foreach (var value in Values)
            {
                if (value.id == id) return value;
            }

            throw new ArgumentException(string.Format("Could not find a state with id {0:d}.", id));
        }

        public static IEnumerable<State> Values
        {
            get
            {
                yield return Setup;
                yield return NwInit;
                yield return WaitProcess;
                yield return Idle;
                yield return ProcessActive;
                yield return Error;
                yield return Exception;
            }
        }
    }
}
