/*
 * Converts one cell's voltage into a charge percentage with three piecewise fits. It uses a
 * quadratic above 3.6, a straight line from 3.575 to 3.6 inclusive, and a quartic from 3.3 up to
 * just below 3.575; any lower value, and NaN, returns 0.
 */
using Eldatix.Mitedor.Common.Math;
using System;

namespace Eldatix.Mitedor.BrameNia.Electronics
{
	public class LG18650 : IBatteryCell
	{
		public LG18650(double totalCapacity)
		{
			TotalCapacity = totalCapacity;
		}

		public double TotalCapacity { get; }

		public double CalculatePercentage(double currentSingleCellVoltage)
		{
			if (currentSingleCellVoltage > 3.6)
			{
				return -37.65163 * Math.Pow(currentSingleCellVoltage, 2) + 393.6283 * currentSingleCellVoltage - 880.53495;
			}

			if (currentSingleCellVoltage <= 3.6 && currentSingleCellVoltage >= 3.575)
			{
				var minVoltage = 3.575;
				var maxVoltage = 3.6;
				var minPercentage = 44.1114;
				var maxPercentage = 48.5618;

				// Interpolates linearly between 44.1114 at 3.575 and 48.5618 at 3.6.
				return Calculations.GetLinearPoint(minVoltage, maxVoltage, minPercentage, maxPercentage, currentSingleCellVoltage);
			}

			if (currentSingleCellVoltage < 3.575 && currentSingleCellVoltage >= 3.3)
			{
				return -55622.49 * Math.Pow(currentSingleCellVoltage, 4) + 769606.17 * Math.Pow(currentSingleCellVoltage, 3) - 3991736.57 * Math.Pow(currentSingleCellVoltage, 2) + 9198681.95 * currentSingleCellVoltage - 7946605.86;
			}

			return 0;
		}
	}
}
