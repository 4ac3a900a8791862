/*
 * Pairs a fixed sense-resistor value with a list of register values; the list reference is stored
 * as passed, so later changes to that list show through SelectedValues.
 */
using System.Collections.Generic;

namespace Eldatix.Mitedor.BrameNia.Electronics.Sensors.Max17055
{
    public class Max17055Config
    {
        public Max17055Config(double rsense, List<Max17055RegisterValue> selectedValues)
        {
            Rsense = rsense;
            SelectedValues = selectedValues;
        }

        public double Rsense { get; }
        public List<Max17055RegisterValue> SelectedValues { get; }
    }
}
