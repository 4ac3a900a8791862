namespace Eldatix.Mitedor.BrameNia.ClientBackend.Notifications.Inputs
{
    public abstract class InputResponse : IInputResponse
    {
        public abstract Type? InputValueType { get; }

        public IInputParameter RelatedInputParameter { get; }

        protected InputResponse(IInputParameter relatedInputParameter)
        {
            RelatedInputParameter = relatedInputParameter ?? throw new ArgumentNullException(nameof(relatedInputParameter));
        }
    }

    public class InputResponse<TInput> : InputResponse
    {
        public override Type InputValueType => typeof(TInput);

        public TInput? Value { get; set; }

        /// <summary>
        /// Create response with set value.
        /// </summary>
        /// <param name="relatedInputParameter">The corresponding parameter for which this response is made.</param>
        /// <param name="value">The response value should match given parameter TInput type.</param>
        internal InputResponse(IInputParameter relatedInputParameter, TInput? value) : base(relatedInputParameter)
        {
            Value = value;
        }
    }
}
