/*
 * Abstract base for a multi-output processing unit fed by one typed raw-data source, which it
 * registers as its only input and whose current output it exposes.
 */
using Eldatix.Mitedor.Common.Processing;
using System;

namespace Eldatix.Mitedor.BrameNia.Electronics
{
	internal abstract class RawDataSourceSplitBase<TRawData> : MultiProcessingUnit, ISingleInputProcessingUnit<TRawData> where TRawData : RawData
	{
		protected readonly ISingleDataSource<TRawData> input;

		protected RawDataSourceSplitBase(ISingleDataSource<TRawData> input, params object[] initParameters) : base(true, initParameters)
		{
			// A null source throws before anything is registered.
			this.input = input ?? throw new ArgumentNullException(nameof(input));

			// InputType reads this array's single entry.
			InputTypes = new Type[] { typeof(TRawData) };

			AddInput(input);
		}

		public TRawData InputValue => input.Output;

		public ISingleDataSource Input => input;
		public Type InputType => InputTypes[0];

		/// <summary>
		/// Refreshing only invalidates this unit; it does not read the input itself.
		/// </summary>
		public void RefreshFromInput()
		{
			Invalidate();
		}
	}
}
