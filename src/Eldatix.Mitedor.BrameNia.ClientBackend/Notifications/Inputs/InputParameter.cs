/*
 * Generic base for a typed input field of a notification. It fixes the label, the input kind, the
 * required flag and an optional prefilled value, and CreateResponse produces an InputResponse
 * seeded with that value.
 */
namespace Eldatix.Mitedor.BrameNia.ClientBackend.Notifications.Inputs
{
    public abstract class InputParameter<TInput> : IInputParameter
    {
        /// <summary>
        /// Each instance gets a fresh GUID string, so two parameters with identical settings still
        /// have distinct ids.
        /// </summary>
        public string Id { get; } = Guid.NewGuid().ToString();

        public string Label { get; }
        public InputType DataType { get; }
        public bool IsRequired { get; }

        public Type InputValueType => typeof(TInput);

        public TInput? PrefilledInput { get; }

        protected InputParameter(string label, InputType dataType, bool isRequired, TInput? prefilledInput = default)
        {
            Label = label ?? throw new ArgumentNullException(nameof(label));
            DataType = dataType;
            IsRequired = isRequired;
            PrefilledInput = prefilledInput;
        }

        public InputResponse<TInput> CreateResponse()
        {
            return new InputResponse<TInput>(this, PrefilledInput);
        }

        IInputResponse IInputParameter.CreateResponse()
        {
            return CreateResponse();
        }
    }
}
