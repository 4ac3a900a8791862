/*
 * Password field; a null prefill is replaced by an empty string before it reaches the base class.
 */
namespace Eldatix.Mitedor.BrameNia.ClientBackend.Notifications.Inputs
{
    public class InputParameterPassword : InputParameter<string>
    {
        public InputParameterPassword(string label, bool isRequired, string? prefilledInput = null) :
            base(label, InputType.Password, isRequired, prefilledInput ?? string.Empty)
        { }
    }
}
