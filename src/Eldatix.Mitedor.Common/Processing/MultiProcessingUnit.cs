/*
 * Base for processing units with several typed inputs and outputs that pass invalidations through
 * a graph. Init, called from the constructor, declares InputTypes and OutputTypes, and AddInput
 * and AddOutput then fill those slots in order, growing the per-input flag arrays alongside
 * Inputs. When an input raises Invalidated, Inputs_Invalidated weighs WaitForAll and the
 * subscribe, trigger and constant flags to decide whether to invalidate the flagged outputs and,
 * for single-output units, the unit itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eldatix.Mitedor.Common.Extensions;

namespace Eldatix.Mitedor.Common.Processing
{
    public abstract class MultiProcessingUnit : IMultiProcessingUnit
    {
        /// <summary>
        /// Holds one flag per output; it is false when the output is also one of the inputs, so
        /// passing an input through doesn't invalidate it again.
        /// </summary>
        protected bool[] _invalidateOutputIndex = new bool[0];
        private bool[] _invalidatedInputs = new bool[0];
        /// <summary>
        /// Holds one flag per input marking it as always ready in the WaitForAll check; it is set
        /// for IConstant sources.
        /// </summary>
        protected bool[] _invalidateInputs = new bool[0];
        private bool[] _isInputSubscribed = new bool[0];
        /// <summary>
        /// Holds one flag per input saying whether its invalidation may trigger the outputs; an
        /// input with this flag off still counts toward WaitForAll readiness.
        /// </summary>
        private bool[] _triggerInvalidateInputs = new bool[0];
        /// <summary>
        /// Set only after Init returns, so any invalidation that arrives during Init is ignored.
        /// </summary>
        private readonly bool isInitialized = false;

        public string Description { get; set; }
        public long? Index { get; protected set; }
        public Type[] InputTypes { get; protected set; }
        public Type[] OutputTypes { get; protected set; }
        /// <summary>
        /// Determines whether invalidation of output is caused by any or all inputs
        /// </summary>
        public bool WaitForAll { get; set; } = true;
        public ISingleDataSource[] Inputs { get; protected set; } = new ISingleDataSource[0];
        public ISingleDataSource[] Outputs { get; protected set; } = new ISingleDataSource[0];
        public virtual bool IsMultipleInputs => true;
        public virtual bool IsMultipleOutputs => true;
        public bool[] SubscribedInputs
        {
            // Returns a copy, so editing the returned array changes nothing; assign a new array to
            // change the subscriptions.
            get => (bool[]) _isInputSubscribed.Clone();
            set
            {
                if (value.Length == _isInputSubscribed.Length)
                {
                    for (int i = 0; i < value.Length; i++)
                    {
                        SetSubscribeOnInput(i, value[i]);
                    }
                }
                else
                {
                    throw new ArgumentException($"New value array is not the correct size. Must be the same as number of inputs. New value array size is {value.Length}, but expected {_isInputSubscribed.Length}.");
                }
            }
        }
        
        protected MultiProcessingUnit(bool waitForAll = true, params object[] initParameters)
        {
            WaitForAll = waitForAll;
            // Init runs inside this base constructor, before any derived constructor body, so
            // fields assigned in those bodies are still unset during Init; lazy output delegates
            // put off such access until they are evaluated.
            Init(initParameters);
            isInitialized = true;
        }

        protected abstract void Init(params object[] initParameters);
        public event EventHandler<IndexedInvalidateEventArgs> Invalidated;
        public virtual void Invalidate(long? index = null)
        {
            // A null index is replaced by the current UTC time in DateTime binary form, so Index
            // is never null after this call.
            Index = index ?? DateTime.UtcNow.ToBinary();
            Invalidated?.Invoke(this, new IndexedInvalidateEventArgs(Index));
        }

        public virtual void RefreshFromInput()
        {
            Invalidate(GetIndexFromInput());
        }

        public virtual void RefreshFromInput(object receiver)
        {
            // Invokes only the first handler whose target is receiver, which refreshes that one
            // subscriber without changing Index.
            Invalidated?.GetInvocationList().Where(d => d.Target == receiver).FirstOrDefault()?.DynamicInvoke(this, new IndexedInvalidateEventArgs(GetIndexFromInput()));
        }

        protected virtual long? GetIndexFromInput()
        {
            // LINQ Max over long? skips null indexes and returns null when there are no inputs or
            // all indexes are null.
            return Inputs.Select(i => i.Index).Max();
        }

        protected virtual void AddInput(ISingleDataSource inputDataSource)
        {
            var inputSource = GetOriginalDataSource(inputDataSource);
            // InputTypes must already have been set by Init, and the next free slot's type must
            // match exactly, with no subtype match. The type of the source as passed is checked,
            // but the unwrapped source is what gets stored.
            if (Inputs.Length < InputTypes.Length && inputDataSource.OutputType == InputTypes[Inputs.Length])
            {
                var newInputArray = new ISingleDataSource[Inputs.Length + 1];
                Inputs.CopyTo(newInputArray, 0);
                newInputArray[Inputs.Length] = inputSource;
                Inputs = newInputArray;

                var newInvalidatedInputsArray = new bool[_invalidatedInputs.Length + 1];
                _invalidatedInputs.CopyTo(newInvalidatedInputsArray, 0);
                _invalidatedInputs = newInvalidatedInputsArray;

                var newInvalidateInputsArray = new bool[_invalidateInputs.Length + 1];
                _invalidateInputs.CopyTo(newInvalidateInputsArray, 0);
                _invalidateInputs = newInvalidateInputsArray;
                // Constant sources are marked as permanently ready, so WaitForAll never waits for
                // them.
                if (inputSource is IConstant) _invalidateInputs[_invalidateInputs.Length - 1] = true;

                var newIsInputSubscribedArray = new bool[_isInputSubscribed.Length + 1];
                _isInputSubscribed.CopyTo(newIsInputSubscribedArray, 0);
                _isInputSubscribed = newIsInputSubscribedArray;
                _isInputSubscribed[_isInputSubscribed.Length - 1] = true;

                var newTriggerInvalidateInputsArray = new bool[_triggerInvalidateInputs.Length + 1];
                _triggerInvalidateInputs.CopyTo(newTriggerInvalidateInputsArray, 0);
                _triggerInvalidateInputs = newTriggerInvalidateInputsArray;
                _triggerInvalidateInputs[_triggerInvalidateInputs.Length - 1] = true;

                // Subscribing on the unwrapped source makes the senders seen in Inputs_Invalidated
                // match the entries in Inputs; Index takes the newest input's index.
                inputSource.Invalidated += Inputs_Invalidated;
                Index = inputSource.Index;
            }
            else
                throw new InvalidOperationException("Input must be the same type as specified in InputTypes or all input slots are filled");
        }

        protected virtual void Inputs_Invalidated(object sender, IndexedInvalidateEventArgs args)
        {
            // Events are ignored until construction has finished and every input slot is filled.
            if (!isInitialized || Inputs.Length != InputTypes.Length)
            {
                return;
            }

            Index = args.Index;
            bool shouldExecute = true;
            int index = Array.IndexOf(Inputs, sender);

            // Example with inputs A and B and a constant C: A fires while B is still pending, so
            // nothing happens. B then fires, all inputs are ready, every flag resets, and outputs
            // are invalidated if B's trigger flag and ShouldInvalidateOutputCheck allow it.
            if (WaitForAll)
            {
                _invalidatedInputs[index] = true;
                for (int i = 0; i < _invalidatedInputs.Length; i++)
                {
                    if (_isInputSubscribed[i] && !_invalidatedInputs[i] && !_invalidateInputs[i])
                    {
                        shouldExecute = false;
                        break;
                    }
                }

                if (shouldExecute)
                {
                    // The flags reset even when the sender's trigger flag is off, so that event
                    // uses up the round without invalidating anything.
                    for (int i = 0; i < _invalidatedInputs.Length; i++)
                    {
                        _invalidatedInputs[i] = false;
                    }
                }
            }

            if (shouldExecute && _triggerInvalidateInputs[index])
            {
                if (ShouldInvalidateOutputCheck())
                {
                    // Only outputs flagged in _invalidateOutputIndex are touched: data sources
                    // receive the shared Index, and lazy values get Invalidate() with no index.
                    for (int i = 0; i < Outputs.Length; i++)
                    {
                        if (_invalidateOutputIndex[i])
                        {
                            if (Outputs[i] is IInvalidateDataSource outputInvalidate)
                            {
                                outputInvalidate.Invalidate(Index);
                            }
                            else
                            {
                                (Outputs[i] as ILazyValue)?.Invalidate();
                            }
                        }
                    }

                    (this as ISingleOutputProcessingUnit)?.Invalidate(Index);
                }
            }
        }

        /// <summary>
        /// A hook that lets subclasses stop propagation once the inputs are ready; the base always
        /// allows it.
        /// </summary>
        protected virtual bool ShouldInvalidateOutputCheck()
        {
            return true;
        }

        protected static ISingleDataSource GetOriginalDataSource(ISingleDataSource dataSource)
        {
            var proxy = dataSource as IDataSourceProxy;
            return proxy != null ? GetOriginalDataSource(proxy.OriginalSource) : dataSource;
        }

        protected virtual void AddOutput(ISingleDataSource outputProcessingUnit)
        {
            // Follows the same exact, in-order type rule as AddInput, and an output that is also
            // an input gets a false invalidate flag.
            if (Outputs.Length < OutputTypes.Length && outputProcessingUnit.OutputType == OutputTypes[Outputs.Length])
            {
                var newArray = new ISingleDataSource[Outputs.Length + 1];
                Outputs.CopyTo(newArray, 0);
                newArray[Outputs.Length] = outputProcessingUnit;
                Outputs = newArray;
                var newInvalidateList = new bool[Outputs.Length];
                _invalidateOutputIndex.CopyTo(newInvalidateList, 0);
                (newInvalidateList)[_invalidateOutputIndex.Length] = !Inputs.Contains(outputProcessingUnit);
                _invalidateOutputIndex = newInvalidateList;
            }
            else
                throw new InvalidOperationException("Output must be the same type as specified in OutputTypes or all output slots are filled");
        }

        public void SetSubscribeOnInput(int index, bool isSubscribing)
        {
            // Indexes past the end and unchanged values are ignored, so a handler is never
            // attached twice; an unsubscribed input is skipped in the WaitForAll check.
            if (index < _isInputSubscribed.Length && isSubscribing != _isInputSubscribed[index])
            { 
                if (isSubscribing)
                {
                    Inputs[index].Invalidated += Inputs_Invalidated;
                }
                else
                {
                    Inputs[index].Invalidated -= Inputs_Invalidated;
                }

                _isInputSubscribed[index] = isSubscribing;
            }
        }

        public void SetTriggerInvalidateOnInput(int index, bool isTriggering)
        {
            if (index < _triggerInvalidateInputs.Length)
            {
                _triggerInvalidateInputs[index] = isTriggering;
            }
        }

        protected void ClearOutputs()
        {
            Outputs = new ISingleDataSource[0];
            _invalidateOutputIndex = new bool[0];
        }

        public virtual void Dispose()
        {
            foreach (var input in Inputs)
            {
                input.Invalidated -= Inputs_Invalidated;
            }

            foreach (var output in Outputs)
            {
                if(!Inputs.Contains(output))
                    output.Dispose();
            }
        }
    }
}
