using System.Collections.ObjectModel;
using System.Security.Cryptography;
using System.Text;
using LiteDB;
using Eldatix.Mitedor.Common;
using Eldatix.Mitedor.Common.Extensions;
using Eldatix.Mitedor.Common.Logging;

namespace Eldatix.Mitedor.BrameNia.ClientBackend;

/// <summary>
/// Service for handling managing and viewing the tool information database
/// </summary>
public class ToolInformationDatabaseService : IToolInformationDatabaseService, IDisposable
{
    readonly LocalDatabase ToolInformationDB = new LocalDatabase();
    private ISystemInfoService systemInfoService;
    private IStoragePathProvider storagePathProvider;

    private const string toolDBCollection = "ToolsDB"; 

    public ToolInformationDatabaseService(ISystemInfoService systemInfoService, IStoragePathProvider storagePathProvider)
    {
        this.systemInfoService = systemInfoService;
        this.storagePathProvider = storagePathProvider;

        //Encrypt the database, use 8 characters from the password hash read from system info service
        var passwordHash = Convert.ToBase64String(SHA512.HashData(Encoding.UTF8.GetBytes(systemInfoService.GetSystemId() + "corodb")))
            .Substring(10,8);

        ToolInformationDB.Open($"Filename={storagePathProvider.GetPathForFile(toolDBCollection)}; Flush=true; Connection=shared; Password={passwordHash}");

        Migrate();
    }

    /// <summary>
    /// Insert tool informtion into database
    /// </summary>
    /// <param name="information">Tool information to insert</param>
    /// <param name="toolTypeId">Tool type Id, if not provided will use information.ToolTypeId if already set, or Guid.Empty</param>
    public void Upsert<TInformation>(TInformation information, Guid? toolTypeId = null)
            where TInformation : ToolInformation, new()
    {
        ToolInformationDB.Upsert(information, GetCollectionNameForToolType(toolTypeId ?? information.ToolTypeId ?? Guid.Empty));
    }

    /// <summary>
    /// Delete tool information from database
    /// </summary>
    /// <param name="information">Tool information to delete</param>
    /// <param name="toolTypeId">Tool type Id if not provided will use information.ToolTypeId if already set, or Guid.Empty</param>
    public void Delete<TInformation>(TInformation information, Guid? toolTypeId = null)
            where TInformation : ToolInformation, new()
    {
        ToolInformationDB.Delete(information.Id, GetCollectionNameForToolType(toolTypeId ?? information.ToolTypeId ?? Guid.Empty));
    }

    /// <summary>
    /// Fetches all tool information assiciated with a certain tool type Id
    /// </summary>
    /// <param name="toolTypeId">Tool type Id</param>
    /// <returns></returns>
    public IEnumerable<TInformation> FetchAllItems<TInformation>(Guid toolTypeId)
        where TInformation : ToolInformation, new()
    {
        var list = new List<TInformation>();
        list.AddRange(ToolInformationDB.FetchAllItems<TInformation>(GetCollectionNameForToolType(toolTypeId)));

        return new ReadOnlyCollection<TInformation>(list);
    }

    #region Collection naming and migration

    private const char MigratedToolIdCharacterOffset = (char)17; //To make sure no collection overlap for some unreasonable reason

    private static string GetCollectionNameForToolType(Guid toolTypeId)
    {
        var modifiedToolTypeId =
            toolTypeId
            .ToString("N") //No dashes
            .Select(c =>
            {
                return (char)(c + MigratedToolIdCharacterOffset); //Offset by character value to use a random set of characters for collection names
            });
        
        return string.Concat(modifiedToolTypeId); //Collection names are case insensitive
    }

    /// <summary>
    /// Migrate from previosly single tool database containing all types to seperate databases by tool type
    /// </summary>
    private void Migrate()
    {
        if (ToolInformationDB.CollectionExists(toolDBCollection))
        {
            if (Log.CheckLogLevel(LogLevel.Information))
                Log.Write(LogLevel.Information, "Migrating the tools database");
            
            var allItems = ToolInformationDB.GetAllItemsInCollectionBson(toolDBCollection)?.FindAll().ToList();
            if (allItems is null || allItems.Count == 0)
            {
                if (Log.CheckLogLevel(LogLevel.Information))
                    Log.Write(LogLevel.Information, "No items found in the tools database to migrate");
                return;
            }

            var databases = ToolInformationDB.GetAllCollectionNames();

            if (Log.CheckLogLevel(LogLevel.Debug))
                Log.Write(LogLevel.Debug, "Collections in tools database before migration: {0}", databases.ItemsToString(", "));

            foreach (var item in allItems)
            {
                var toolTypeId = item.TryGetValue(nameof(ToolInformation.ToolTypeId), out var value) && !value.IsNull
                    ? value.AsGuid
                    : Guid.Empty;

                ToolInformationDB.UpsertRawBson(item, GetCollectionNameForToolType(toolTypeId));
            }
            
            ToolInformationDB.DeleteCollection(toolDBCollection);

            databases = ToolInformationDB.GetAllCollectionNames();

            if (Log.CheckLogLevel(LogLevel.Debug))
                Log.Write(LogLevel.Debug, "Collections in tools database after migration: {0}", databases.ItemsToString(", "));

            if (Log.CheckLogLevel(LogLevel.Information))
                Log.Write(LogLevel.Information, "The tools database was successfully migrated");
        }
    }

    #region IDisposable

    private bool disposedValue;

    protected virtual void Dispose(bool disposing)
    {
        if (!disposedValue)
        {
            if (disposing)
            {
                ToolInformationDB.Dispose();
            }

            disposedValue = true;
        }
    }

    public void Dispose()
    {
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }

    #endregion

    #endregion
}
