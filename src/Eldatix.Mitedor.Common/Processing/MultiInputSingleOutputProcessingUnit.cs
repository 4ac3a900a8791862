/*
 * Turns a multi-input unit whose first output is its result into a single-output source that also
 * acts as an observable. Each added output is hooked so that its invalidation pushes the current
 * Output to plain and index-tagged subscribers. The subjects are created only on the first
 * Subscribe or WithIndex call, so nothing is pushed before then. The generic subclass adds a typed
 * list of its inputs.
 */
using System;
using System.Reactive.Subjects;

namespace Eldatix.Mitedor.Common.Processing
{
    public abstract class MultiInputSingleOutputProcessingUnit<TOutput> : MultiProcessingUnit, ISingleOutputProcessingUnit<TOutput>
    {
        private Subject<TOutput> _outputObservable;
        private Subject<LongIndexedValue<TOutput>> _outputIndexedObservable;

		public TOutput Output => ((ISingleDataSource<TOutput>) Outputs[0]).Output;
		public Type OutputType => typeof(TOutput);

        public MultiInputSingleOutputProcessingUnit(bool waitForAll = true, params object[] initParams) : base(waitForAll, initParams)
        {
        }

        public IDisposable Subscribe(IObserver<TOutput> observer)
        {
            return (_outputObservable ?? (_outputObservable = new Subject<TOutput>())).Subscribe(observer);
        }

        public IObservable<LongIndexedValue<TOutput>> WithIndex()
        {
            return _outputIndexedObservable ?? (_outputIndexedObservable = new Subject<LongIndexedValue<TOutput>>());
        }

        protected override void AddOutput(ISingleDataSource outputProcessingUnit)
        {
            base.AddOutput(outputProcessingUnit);

            outputProcessingUnit.Invalidated += OutputProcessingUnit_Invalidated;
        }

        protected void OutputProcessingUnit_Invalidated(object sender, IndexedInvalidateEventArgs e)
        {
            _outputObservable?.OnNext(Output);
            // e.Index must have a value, since reading Value on a null Nullable<long> throws
            // InvalidOperationException.
            _outputIndexedObservable?.OnNext(new LongIndexedValue<TOutput>(e.Index.Value, Output));
        }

        public override void Dispose()
        {
            Outputs[0].Invalidated -= OutputProcessingUnit_Invalidated;

            // The subjects are completed before they are disposed, so current subscribers receive
            // OnCompleted.
            _outputObservable?.OnCompleted();
            _outputObservable?.Dispose();
            _outputIndexedObservable?.OnCompleted();
            _outputIndexedObservable?.Dispose();

            base.Dispose();
        }
	}

    public abstract class  MultiInputSingleOutputProcessingUnit<TInput, TOutput> : MultiInputSingleOutputProcessingUnit<TOutput>
    {
        protected System.Collections.Generic.List<ISingleDataSource<TInput>> _inputUnits =
            new System.Collections.Generic.List<ISingleDataSource<TInput>>();
        
        public MultiInputSingleOutputProcessingUnit(bool waitForAll = true, params object[] initParams) : base(waitForAll, initParams)
        {}

        protected override void AddInput(ISingleDataSource inputProcessingUnit)
        {
            base.AddInput(inputProcessingUnit);
            // This runs after base.AddInput, so a rejected input never enters the list. The list
            // keeps the argument as passed, whereas Inputs holds the source with proxies
            // unwrapped.
            _inputUnits.Add((ISingleDataSource<TInput>)inputProcessingUnit);
        }
    }
}
