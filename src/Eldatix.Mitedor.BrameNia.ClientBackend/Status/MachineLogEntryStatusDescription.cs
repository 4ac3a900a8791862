/*
 * Turns one machine log entry into a status line made of a local-time stamp in the given culture,
 * a direction string and a message. The message comes from known-action metadata when the entry's
 * action is listed there. Otherwise it is a generic phrase for an unknown acknowledged or
 * unacknowledged action.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using Eldatix.Mitedor.BrameNia.ClientBackend.Localization;
using Eldatix.Mitedor.BrameNia.ClientBackend.MachineIntegration;
using Eldatix.Mitedor.BrameNia.ClientBackend.MachineIntegration.Logging;
using Eldatix.Mitedor.BrameNia.ClientBackend.SilentTools.MachineIntegration;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.Status
{
    internal class MachineLogEntryStatusDescription : StatusDescription
    {
        /// <summary>
        /// The start time is converted to local time and formatted with the culture's long time
        /// pattern ("T"). Entries neither from nor to the machine get "sync_alt". The message
        /// starts empty and Update fills it in.
        /// </summary>
        public MachineLogEntryStatusDescription(LogEntry machineLogEntry, CultureInfo cultureInfo)
            : base(machineLogEntry.Start.ToLocalTime().ToString("T", cultureInfo), StatusMessage.Empty,
                   machineLogEntry.Direction switch
                   {
                       ActionDirection.FromMachine => "input",
                       ActionDirection.ToMachine => "output",
                       _ => "sync_alt",
                   })
        {
            MachineLogEntry = machineLogEntry;
            Update();
        }

        public LogEntry MachineLogEntry { get; }

        public void Update()
        {
            var actionId = ActionId.Get(MachineLogEntry.ActionType, MachineLogEntry.ActionClass);

            if (KnownActions.KnownActionsMetadata.TryGetValue(actionId, out var md))
            {
                Message = new StatusMessage(md.LogEntryText(MachineLogEntry),
                                            MachineLogEntry.ActionValue,
                                            MachineLogEntry.Unit ?? string.Empty);
                return;
            }

            // Action classes other than the two listed yield an empty message text.
            var unknownMessage = MachineLogEntry.ActionClass switch
            {
                ActionClass.NotAcknowledged => KeyPhrase.LogEventDescription_UnknownUnacknowledgedActionReceived,
                ActionClass.Acknowledged => KeyPhrase.LogEventDescription_UnknownAcknowledgedActionReceived,
                _ => string.Empty
            };

            Message = new StatusMessage(unknownMessage);
        }
    }
}
