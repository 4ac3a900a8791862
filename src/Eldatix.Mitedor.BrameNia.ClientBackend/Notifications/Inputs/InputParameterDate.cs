/*
 * Date field; when no prefill is given, the value is default(DateTime), which is
 * DateTime.MinValue.
 */
namespace Eldatix.Mitedor.BrameNia.ClientBackend.Notifications.Inputs
{
    public class InputParameterDate : InputParameter<DateTime>
    {
        public InputParameterDate(string label, bool isRequired, DateTime prefilledInput = default) :
            base(label, InputType.Date, isRequired, prefilledInput)
        { }
    }
}
