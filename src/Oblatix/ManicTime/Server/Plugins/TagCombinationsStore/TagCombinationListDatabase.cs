using Oblatix.ManicTime.Shared.Storage;

namespace Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;

public class TagCombinationList
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string[] TagCombinations { get; set; } = [];
}

public class TagCombinationListDatabase(JsonStore store)
{
    private const string Table = "TagCombinationLists";

    public Task<TagCombinationList[]> GetAllAsync(CancellationToken cancellationToken) => Task.FromResult(store.GetAll<TagCombinationList>(Table).ToArray());

    public Task SaveAsync(TagCombinationList list, CancellationToken cancellationToken)
    {
        store.Insert(Table, id => { list.Id = id; return list; });
        return Task.CompletedTask;
    }

    /// <summary>Deletes every list of the tenant (of the server, without multitenancy).</summary>
    public Task DeleteAllForTenantAsync(CancellationToken cancellationToken)
    {
        foreach (var list in store.GetAll<TagCombinationList>(Table))
            store.Delete(Table, list.Id.ToString());
        return Task.CompletedTask;
    }
}
