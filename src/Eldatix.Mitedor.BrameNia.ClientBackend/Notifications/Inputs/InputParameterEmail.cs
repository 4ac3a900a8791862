/*
 * Email field whose null prefill becomes an empty string, so a created response never starts null.
 */
namespace Eldatix.Mitedor.BrameNia.ClientBackend.Notifications.Inputs
{
    public class InputParameterEmail : InputParameter<string>
    {
        public InputParameterEmail(string label, bool isRequired, string? prefilledInput = null) :
            base(label, InputType.Email, isRequired, prefilledInput ?? string.Empty)
        { }
    }
}
