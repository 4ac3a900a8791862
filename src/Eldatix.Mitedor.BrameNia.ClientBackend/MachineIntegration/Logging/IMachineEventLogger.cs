/*
 * Defines event kinds and outcome states for machine log entries, and a logger whose entries are
 * keyed by LiteDB ObjectId, read singly or in pages, counted and cleared. Observables signal new
 * entries, updated entries and clearing.
 */
using System;
using System.Collections.Generic;
using System.Reactive;
using System.Threading.Tasks;
using LiteDB;
using Eldatix.Mitedor.BrameNia.Machine.Cpc1;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.MachineIntegration.Logging;

public enum EventType
{
    ActionSent,
    ActionReceived,
    ChannelUnavailable,
    InvalidLicense,
    SystemError,
}

/// <summary>
/// NotSet is 0, so it is the default value.
/// </summary>
public enum EventStatus
{
    NotSet,
    Success,
    Failure,
    InProgress,
}

public interface IMachineEventLogger
{
    IObservable<LogEntry> NewLogEntry { get; }
    IObservable<LogEntry> UpdatedLogEntry { get; }
    IObservable<Unit> LogCleared { get; }

    LogEntry GetLogEntry(ObjectId id);
    /// <summary>
    /// order defaults to 1, the value of LiteDB's Query.Ascending.
    /// </summary>
    IEnumerable<LogEntry> GetLogEntries(int order = 1);
    IEnumerable<LogEntry> GetLogEntries(int offset, int count, int order = 1);
    int GetCount();

    void Clear();

    Task LogActionRequestAsync(IActionRequest request, ActionClass actionClass, ActionDirection direction, string? unit = null);

    void LogChannelUnavailable(ActionClass actionClass, int actionType, int actionValue);

    void LogInvalidLicense(ActionClass actionClass, ActionDirection direction, int actionType, int actionValue);
}
