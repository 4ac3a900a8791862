/*
 * Plain text field; like email and password, a null prefill becomes an empty string.
 */
namespace Eldatix.Mitedor.BrameNia.ClientBackend.Notifications.Inputs
{
    public class InputParameterText : InputParameter<string>
    {
        public InputParameterText(string label, bool isRequired, string? prefilledInput = null) :
            base(label, InputType.Text, isRequired, prefilledInput ?? string.Empty)
        { }
    }
}
