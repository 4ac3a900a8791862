/*
 * Holds a message's parameters in order and rejects a null array or a null entry at construction;
 * GetTypesAndCounts returns them in that order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TORRELIO.AnybusNetBridge
{
    /// <summary>
    /// The parameters of one message type, in order.
    /// </summary>
    public class MessageDefinition
    {
        private readonly IList<TypeAndCount> typesAndCounts;

        public MessageDefinition(params TypeAndCount[] typesAndCounts)
        {
            if (typesAndCounts == null || typesAndCounts.Any(item => item == null))
            {
                throw new ArgumentNullException(nameof(typesAndCounts));
            }

            // The copy keeps later edits to the caller's array out of the definition.
            this.typesAndCounts = typesAndCounts.ToList();
        }

        public IEnumerable<TypeAndCount> GetTypesAndCounts() => typesAndCounts;
    }
}
