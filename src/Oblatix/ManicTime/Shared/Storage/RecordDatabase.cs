namespace Oblatix.ManicTime.Shared.Storage;

/// <summary>A record kept under a whole-number id.</summary>
public interface IStoredRecord
{
    int Id { get; set; }
}

/// <summary>A typed table of the server database; a record with id 0 is new and gets the next free id.</summary>
public class RecordDatabase<T>(JsonStore store, string table) where T : class, IStoredRecord
{
    public Task<T[]> GetAllAsync(CancellationToken cancellationToken) => Task.FromResult(store.GetAll<T>(table).ToArray());

    public Task<T> SaveAsync(T record, CancellationToken cancellationToken)
    {
        if (record.Id == 0)
            return Task.FromResult(store.Insert(table, id => { record.Id = id; return record; }));
        store.Put(table, record.Id.ToString(), record);
        return Task.FromResult(record);
    }

    public Task DeleteAsync(int id, CancellationToken cancellationToken)
    {
        store.Delete(table, id.ToString());
        return Task.CompletedTask;
    }

    protected Task DeleteWhereAsync(Func<T, bool> predicate)
    {
        foreach (var record in store.GetAll<T>(table).Where(predicate))
            store.Delete(table, record.Id.ToString());
        return Task.CompletedTask;
    }
}
