/*
 * Holds one segment of a bar graph: its start, end, description and index, plus a derived length
 * and a black fill whose opacity grows with the index.
 */
using System.Globalization;

namespace Eldatix.Mitedor.BrameNia.Blazor.Components.Graphs;
public class GraphBarPartition
{
	public double Start { get; set; }

	public double End { get; set; }

	public string? Description { get; set; }

	public string? Color { get; set; }

	public double Position { get; set; }

	public double Length { get; set; }

	public int Index { get; set; }

	public GraphBarPartition(int index, string description, double partitionStart, double partitionEnd, int listLength)
	{
		Start = partitionStart;
		End = partitionEnd;
		Description = description;
		Index = index;
		Length = partitionEnd - partitionStart;
		// The alpha is 0.8 / listLength * index, written with two decimals in invariant culture so
		// the separator is a dot; for example, listLength 4 and index 2 give rgba(0, 0, 0, 0.40).
		Color = "rgba(0, 0, 0, " + ((0.8 / listLength) * index).ToString("F2", CultureInfo.InvariantCulture) + ")";
	}
}
