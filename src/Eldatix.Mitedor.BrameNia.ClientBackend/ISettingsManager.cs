/*
 * Declares a settings store keyed by container type. It gets persisted, session-only or combined
 * read-only instances, and it saves, removes and checks existence. It also holds a free-form
 * session dictionary; each container carries a LiteDB ObjectId and an update notification.
 */
namespace Eldatix.Mitedor.BrameNia.ClientBackend;

using System.Collections.Concurrent;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using LiteDB;
using Eldatix.Mitedor.Common;

public interface ISettingsManager
{
    T GetSettings<T>() where T : ISettingsContainer, new();
    T GetSessionOnlySettings<T>() where T : ISettingsContainer, new();
    T GetCombinedReadOnlySettings<T>() where T : ISettingsContainer, new();
    void SaveSettings<T>(T value) where T : ISettingsContainer;
    void RemoveSettings<T>() where T : ISettingsContainer;
    bool CheckIfSettingsExist<T>() where T : ISettingsContainer;

    ConcurrentDictionary<string, object> CustomSessionOnlySettings { get; }
}

public interface ISettingsContainer
{
    ObjectId Id { get; }
    /// <summary>
    /// The setter is protected internal, so it can be set only within this assembly or from derived
    /// interfaces.
    /// </summary>
    bool IsPersistent { get; protected internal set; }

    IObservable<Unit> UpdatedObservable { get; }

    void OnUpdated();
}
