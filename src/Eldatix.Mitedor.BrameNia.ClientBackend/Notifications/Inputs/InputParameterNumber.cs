/*
 * Numeric field held as a double; without an explicit prefill its response starts at 0.
 */
namespace Eldatix.Mitedor.BrameNia.ClientBackend.Notifications.Inputs
{
    public class InputParameterNumber : InputParameter<double>
    {
        public InputParameterNumber(string label, bool isRequired, double prefilledInput = 0) :
            base(label, InputType.Number, isRequired, prefilledInput)
        { }
    }
}
