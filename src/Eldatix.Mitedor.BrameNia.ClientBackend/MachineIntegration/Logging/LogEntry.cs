/*
 * Holds one logged machine event, which LiteDB stores and reads back. LiteDB rebuilds stored
 * entries through the constructor marked with BsonCtor, which takes every property, including the
 * id. New events come from the shorter constructor, which fills in a fresh id and the current UTC
 * start. End, Result and Status can be set only from inside the assembly, so an entry can be
 * completed after it is created. Equality and hashing both use the same eleven properties.
 */
using LiteDB;
using Eldatix.Mitedor.BrameNia.Machine.Cpc1;
using System.ComponentModel;
using Eldatix.Mitedor.Common;
using Eldatix.Mitedor.BrameNia.Machine.Data.Cpc1;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.MachineIntegration.Logging;

public class LogEntry {
    [BsonCtor]
    public LogEntry(ObjectId id, DateTime start, DateTime? end, EventType eventType, ActionClass actionClass, ActionDirection direction,
        int actionType, int actionValue, ActionRequestResult result,
        EventStatus status, string? unit = null) {
        Id = id;
        Start = start;
        End = end;
        EventType = eventType;
        ActionClass = actionClass;
        Direction = direction;
        ActionType = actionType;
        ActionValue = actionValue;
        Result = result;
        Status = status;
        Unit = unit;
    }

    /// <summary>
    /// Opens a new event: a new ObjectId, a start time from PreciseDateTime.UtcNow, End left null
    /// and Result at its default value.
    /// </summary>
    public LogEntry(EventType eventType, ActionClass actionClass, ActionDirection direction,
        int actionType, int actionValue, EventStatus status, string? unit = null) :
        this(ObjectId.NewObjectId(), PreciseDateTime.UtcNow, null, eventType, actionClass, direction, actionType,
        actionValue, default(ActionRequestResult), status, unit) {

    }

    public ObjectId Id { get; }
    [DisplayName("StartUtc")]
    public DateTime Start { get; }
    /// <summary>
    /// Stays null while the event is still open.
    /// </summary>
    [DisplayName("EndUtc")]
    public DateTime? End { get; internal set; }
    public EventType EventType { get; }
    public ActionClass ActionClass { get; }
    public ActionDirection Direction { get; }
    public int ActionType { get; }
    public int ActionValue { get; }
    public ActionRequestResult Result { get; internal set; }
    public EventStatus Status { get; internal set; }
    public string? Unit { get; }

    /// <summary>
    /// Checks all eleven properties in turn and returns false at the first one that differs; Unit
    /// uses string ==, so two null units count as equal.
    /// </summary>
    public override bool Equals(object? obj) {
        if (obj is not LogEntry item) {
            return false;
        }

        if (this.Id != item.Id) {
            return false;
        }
        if (this.Start != item.Start) {
            return false;
        }
        if (this.End != item.End) {
            return false;
        }
        if (this.EventType != item.EventType) {
            return false;
        }
        if (this.ActionClass != item.ActionClass) {
            return false;
        }
        if (this.Direction != item.Direction) {
            return false;
        }
        if (this.ActionType != item.ActionType) {
            return false;
        }
        if (this.ActionValue != item.ActionValue) {
            return false;
        }
        if (this.Result != item.Result) {
            return false;
        }
        if (this.Status != item.Status) {
            return false;
        }
        if (this.Unit != item.Unit) {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Hashes the same eleven values as Equals through a value tuple. Because End, Result and
    /// Status can change, the hash of an entry changes once it is completed.
    /// </summary>
    public override int GetHashCode() {
        return (
            this.Id,
            this.Start,
            this.End,
            this.EventType,
            this.ActionClass,
            this.Direction,
            this.ActionType,
            this.ActionValue,
            this.Result,
            this.Status,
            this.Unit).GetHashCode();
    }
}
