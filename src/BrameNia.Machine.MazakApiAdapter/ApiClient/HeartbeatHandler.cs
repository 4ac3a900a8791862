/*
 * Each macro-variable and spindle-tool change that the ymz heartbeat reports is republished on an
 * Rx observable as a (previous, current) tuple, and the call is then passed to the base handler so
 * its own handling still runs. Subscribers are notified synchronously, in the order and on the
 * thread that the heartbeat calls these overrides. Program changes are passed straight to the base
 * handler and are not published.
 */
using System;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using ymzAPICore;

namespace BrameNia.Machine.MazakApiAdapter.ApiClient
{
    /// <inheritdoc />
    /// <summary>
    /// Provides rx observables as a decorator of the ymz api heartbeat in order to observe internal values.
    /// </summary>
    internal class HeartbeatHandler : ymzHeartbeatEventHandler
    {
        /// <summary>
        /// Exposed through AsObservable so subscribers cannot cast back to the subject and push
        /// values themselves.
        /// </summary>
        public IObservable<(YmzMacroVariableBlock previousMacros, YmzMacroVariableBlock currentMacros)>
            MacroVariablesUpdated => _macroVariablesUpdatedSubject.AsObservable();

        private readonly Subject<(YmzMacroVariableBlock previousMacros, YmzMacroVariableBlock currentMacros)>
            _macroVariablesUpdatedSubject = new Subject<(YmzMacroVariableBlock previousMacros, YmzMacroVariableBlock currentMacros)>();

        public IObservable<(YmzToolInfo previousTool, YmzToolInfo currentTool)>
            ToolInfoUpdated => _toolInfoUpdatedSubject.AsObservable();

        private readonly Subject<(YmzToolInfo previousTool, YmzToolInfo currentTool)>
            _toolInfoUpdatedSubject = new Subject<(YmzToolInfo previousTool, YmzToolInfo currentTool)>();


        public override void HandleMacroVariableBlock(YmzMacroVariableBlock previousMacros,
            YmzMacroVariableBlock currentMacros, bool firstRun)
        {
            // Subscribers are notified before the base handler runs. If a subscriber throws, the
            // exception leaves OnNext and the base call is skipped. The firstRun flag is not
            // included in the published tuple.
            _macroVariablesUpdatedSubject.OnNext((previousMacros, currentMacros));
            base.HandleMacroVariableBlock(previousMacros, currentMacros, firstRun);
        }

        public override void HandleSpindleTool(YmzToolInfo previousTool, YmzToolInfo currentTool)
        {
            // The same order applies as for macros: subscribers first, then the base handler.
            _toolInfoUpdatedSubject.OnNext((previousTool, currentTool));
            base.HandleSpindleTool(previousTool, currentTool);
        }

        public override void HandleRunningProgram(YmzProgramInfo2 lastProgram, YmzProgramInfo2 thisProgram, YmzProgramInfo lastMainProg, YmzProgramInfo thisMainProg)
        {
            // This only delegates to the base handler, and no observable exists for program
            // changes.
            base.HandleRunningProgram(lastProgram, thisProgram, lastMainProg, thisMainProg);
        }
    }
}
