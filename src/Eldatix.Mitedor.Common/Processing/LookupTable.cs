using System;
using Eldatix.Mitedor.Common.Math;

namespace Eldatix.Mitedor.Common.Processing
{
    public class LookupTable : MultiInputSingleOutputProcessingUnit<double>
    {
        public LookupTable(ISingleDataSource<double[]> lookupIndexes, ISingleDataSource<double[]> lookupValues,
            ISingleDataSource<double> searchValue) : base(false)
        {
            AddInput(lookupIndexes);
            AddInput(lookupValues);
            AddInput(searchValue);
        }

        protected override void Init(params object[] initParameters)
        {
            InputTypes = new[] { typeof(double[]), typeof(double[]), typeof(double) };
            OutputTypes = new[] { typeof(double) };

            AddOutput(new LazyDataSource<double>(Process));
        }

        private double Process()
        {
            var indexVals = ((ISingleDataSource<double[]>)Inputs[0]).Output;
            var dataVals = ((ISingleDataSource<double[]>)Inputs[1]).Output;
            var searchVal = ((ISingleDataSource<double>)Inputs[2]).Output;

            var index = Array.BinarySearch(indexVals, searchVal);

            if (index < 0)
            {
                index = ~index;

                if (index == indexVals.Length) return dataVals[dataVals.Length - 1];  // Greater than the last index, last index value is last in the array. Return last data value
                if (index == 0) return dataVals[0]; // Smaller than the first index, first index value is the first in the array. Return first data value

                return Calculations.GetLinearPoint(indexVals[index - 1], indexVals[index],
                    dataVals[index - 1], dataVals[index], searchVal);
            }

            return dataVals[index];
        }
    }
}
