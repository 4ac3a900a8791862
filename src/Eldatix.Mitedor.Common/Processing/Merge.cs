/*
 * Passes whichever same-typed input raised an invalidation most recently to a single lazy output.
 * Inputs_Invalidated records the sender before the base logic invalidates the output, so the
 * output delegate reads the fresh value. Before any event arrives, the last input added supplies
 * the value. Init declares no input types, so the AddInput override grows InputTypes by one entry
 * per input; any number of inputs is accepted, including later ones added through AddNewInput.
 */
using System;
using System.Linq;

namespace Eldatix.Mitedor.Common.Processing
{
    public class Merge<T> : MultiInputSingleOutputProcessingUnit<T>
    {
        private ISingleDataSource<T> _lastInputInvalidated;
        private LazyDataSource<T> _outputDataSource;

        public Merge(params ISingleDataSource<T>[] inputs) : base(false)
        {
            if (inputs== null || inputs.Length == 0)
                throw new ArgumentException("inputs must contain at least one element.");

            foreach (var dataSource in inputs)
            {
                AddInput(dataSource);
                _lastInputInvalidated = dataSource;
            }
        }

        protected override void Init(params object[] initParameters)
        {
            OutputTypes = new[] { typeof(T) };

            _outputDataSource = new LazyDataSource<T>(GetLastInvalidatedOutput);
            AddOutput(_outputDataSource);
        }

        protected override void AddInput(ISingleDataSource inputDataSource)
        {
            if (InputTypes == null)
                InputTypes = new[] { inputDataSource.OutputType };
            else
            {
                var inputTypesList = InputTypes.ToList();
                inputTypesList.Add(inputDataSource.OutputType);
                InputTypes = inputTypesList.ToArray();
            }
            base.AddInput(inputDataSource);
        }

        public void AddNewInput(ISingleDataSource<T> inputDataSource)
        {
            AddInput(inputDataSource);
            _lastInputInvalidated = inputDataSource;
        }

        private T GetLastInvalidatedOutput()
        {
            return _lastInputInvalidated.Output;
        }

        protected override void Inputs_Invalidated(object sender, IndexedInvalidateEventArgs args)
        {
            // The sender is the unwrapped source that the base subscribed to, which can differ
            // from a proxy passed to the constructor.
            _lastInputInvalidated = (ISingleDataSource<T>) sender;
            base.Inputs_Invalidated(sender, args);
        }
    }
}
