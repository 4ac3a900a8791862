// Stand-in for the heartbeat event handler of the Mazak vendor library ymzAPICore (not served by any registry):
// the heartbeat of YmzApi calls these when a monitored value changes; subclasses override them.
namespace ymzAPICore;

public class ymzHeartbeatEventHandler
{
    public virtual void HandleMacroVariableBlock(YmzMacroVariableBlock previousMacros, YmzMacroVariableBlock currentMacros, bool firstRun)
    {
    }

    public virtual void HandleSpindleTool(YmzToolInfo previousTool, YmzToolInfo currentTool)
    {
    }

    public virtual void HandleRunningProgram(YmzProgramInfo2 lastProgram, YmzProgramInfo2 thisProgram, YmzProgramInfo lastMainProg, YmzProgramInfo thisMainProg)
    {
    }
}
