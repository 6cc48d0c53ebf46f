/*
 * Stores named lists of tag combination strings as JSON records in the TagCombinationLists table.
 * The only addition to RecordDatabase is deleting every list.
 */
using Oblatix.ManicTime.Shared.Storage;

namespace Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;

public class TagCombinationList : IStoredRecord
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string[] TagCombinations { get; set; } = [];
}

public class TagCombinationListDatabase(JsonStore store) : RecordDatabase<TagCombinationList>(store, "TagCombinationLists")
{
    /// <summary>Deletes every list of the tenant (of the server, without multitenancy).</summary>
    public Task DeleteAllForTenantAsync(CancellationToken cancellationToken) => DeleteWhereAsync(_ => true);
}
