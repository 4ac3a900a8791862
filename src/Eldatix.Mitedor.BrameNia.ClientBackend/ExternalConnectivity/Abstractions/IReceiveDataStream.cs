/*
 * Exposes a list of incoming double-valued data sources and a signal for when that list changes.
 * It also gives default lookups by id or name, and AssignUniqueIds, which rewrites the ids so that
 * repeated ones become distinct.
 */
using Eldatix.Mitedor.Common.Processing;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Abstractions;

public interface IReceiveDataStream : ICanSetServiceEnabled
{
    IReadOnlyList<ReceiveDataStreamInfo> DataSources { get; }
    IObservable<Unit> DataSourcesUpdated { get; }
    /// <summary>
    /// Returns the first match, or null when the list is null, nothing matches, or the match holds
    /// no source.
    /// </summary>
    ISingleDataSource<double> GetDataSourceFromId(string id)
    {
        return DataSources?.FirstOrDefault(ds => ds.Id == id)?.DataSource;
    }

    ISingleDataSource<double> GetDataSourceFromName(string name)
    {
        return DataSources?.FirstOrDefault(ds => ds.Name == name)?.DataSource;
    }

    void AssignUniqueIds()
    {
        if (DataSources is null)
        {
            return;
        }

        IDictionary<string, int> idCounted = new Dictionary<string, int>
        {
            { string.Empty, 0 },
        };

        foreach (var dataSource in DataSources)
        {
            // Ids already ending in ":id" are skipped, so calling the method again doesn't add a
            // second suffix.
            if (dataSource.Id?.EndsWith(":id") is true)
            {
                // This is already fixed
                continue;
            }

            if (string.IsNullOrEmpty(dataSource.Id))
            {
                // Null and empty ids share the counter under the empty key, so the first becomes
                // ":0:id" and the next ":1:id".
                dataSource.Id = ":" + idCounted[string.Empty]++ + ":id";
                continue;
            }

            if (!idCounted.ContainsKey(dataSource.Id))
            {
                idCounted[dataSource.Id] = 0;
            }

            // Each id counts on its own, so two sources with id "temp" become "temp:0:id" and
            // "temp:1:id".
            dataSource.Id = dataSource.Id + ":" + idCounted[dataSource.Id]++ + ":id";
        }
    }
}
