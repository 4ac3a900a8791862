using Eldatix.Mitedor.Common.Processing;
using System.Linq;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.ToolStatusCheck
{
    /// <summary>
    /// Bundles the outputs of several sources into one array, in the order of the inputs.
    /// Invalidates when every input has been invalidated since the last output.
    /// </summary>
    public class Bundle<T> : MultiInputSingleOutputProcessingUnit<T, T[]>
    {
        public Bundle(params ISingleDataSource<T>[] inputs) : base(true)
        {
            InputTypes = Enumerable.Repeat(typeof(T), inputs.Length).ToArray();
            foreach (var input in inputs)
            {
                AddInput(input);
            }
        }

        /// <inheritdoc/>
        protected override void Init(params object[] initParameters)
        {
            OutputTypes = new[] { typeof(T[]) };
            AddOutput(new LazyDataSource<T[]>(() => _inputUnits.Select(input => input.Output).ToArray()));
        }
    }
}
