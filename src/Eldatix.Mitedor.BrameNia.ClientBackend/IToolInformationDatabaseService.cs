/*
 * Declares storage of tool information records: upsert or delete one item with an optional tool
 * type id, or fetch all items for a required one.
 */
namespace Eldatix.Mitedor.BrameNia.ClientBackend;

using Machine.Cpc1;

public interface IToolInformationDatabaseService
{
    void Upsert<TInformation>(TInformation information, Guid? toolTypeId = null) where TInformation : ToolInformation, new();

    void Delete<TInformation>(TInformation information, Guid? toolTypeId = null) where TInformation : ToolInformation, new();

    IEnumerable<TInformation> FetchAllItems<TInformation>(Guid toolTypeId) where TInformation : ToolInformation, new();
}
