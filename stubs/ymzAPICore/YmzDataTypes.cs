// Stand-in for the data types of the Mazak vendor library ymzAPICore (not served by any registry):
// only the members that the Mazak API adapter reads.
namespace ymzAPICore;

public class YmzMacroVariableBlock
{
    public ushort MachineHead { get; set; }
    public short BlockStart { get; set; }
    public short BlockEnd { get; set; }
    public double[] Values { get; set; } = [];
}

public class YmzToolInfo
{
    public ushort ToolNumber { get; set; }
}

public class YmzProgramInfo
{
}

public class YmzProgramInfo2
{
}
