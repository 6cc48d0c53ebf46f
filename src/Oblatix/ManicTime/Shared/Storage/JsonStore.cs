using System.Collections.Concurrent;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using Oblatix.ManicTime.Shared.Infra;

namespace Oblatix.ManicTime.Shared.Storage;

/// <summary>
/// The server database: one SQLite file, each kind of record kept as JSON in a table of its own
/// (id, json).
/// </summary>
public class JsonStore
{
    private const string LastIdsTable = "LastIds";

    private readonly string _connectionString;
    private readonly ConcurrentDictionary<string, bool> _createdTables = new();
    private readonly object _insertLock = new();

    public JsonStore(string path)
    {
        Path = path;
        _connectionString = new SqliteConnectionStringBuilder { DataSource = path, Pooling = true }.ToString();
    }

    public string Path { get; }

    /// <summary>Opens the database file, creating it when it is missing.</summary>
    public void Open()
    {
        Execute(command =>
        {
            command.CommandText = "PRAGMA journal_mode=WAL";
            command.ExecuteNonQuery();
        });
    }

    public T? Get<T>(string table, string id) =>
        Read<T>(table, "SELECT json FROM \"{0}\" WHERE id = $id", ("$id", id)).FirstOrDefault();

    public List<T> GetAll<T>(string table) => Read<T>(table, "SELECT json FROM \"{0}\" ORDER BY rowid");

    public void Put<T>(string table, string id, T value) =>
        Write(table, "INSERT OR REPLACE INTO \"{0}\" (id, json) VALUES ($id, $json)", ("$id", id), ("$json", JsonConvert.SerializeObject(value)));

    public void Delete(string table, string id) => Write(table, "DELETE FROM \"{0}\" WHERE id = $id", ("$id", id));

    /// <summary>
    /// Stores a new record under the next whole-number id. As with an identity column, an id once given
    /// in a table is never given again, also after its record is deleted.
    /// </summary>
    public T Insert<T>(string table, Func<int, T> create)
    {
        lock (_insertLock)
        {
            // Inside a transaction the ids are read after the write lock is taken, so that no other
            // transaction can take the same id.
            var id = 1 + Math.Max(Read<long>(table, "SELECT COALESCE(MAX(CAST(id AS INTEGER)), 0) FROM \"{0}\"", write: true).Single(),
                Get<long>(LastIdsTable, table));
            var value = create((int)id);
            Put(table, id.ToString(), value);
            Put(LastIdsTable, table, id);
            return value;
        }
    }

    private List<T> Read<T>(string table, string sql, params (string Name, object Value)[] parameters) => Read<T>(table, sql, false, parameters);

    private List<T> Read<T>(string table, string sql, bool write, params (string Name, object Value)[] parameters)
    {
        var result = new List<T>();
        Execute(write, command =>
        {
            Prepare(command, table, sql, parameters);
            using var reader = command.ExecuteReader();
            while (reader.Read())
                result.Add(reader.GetValue(0) is string json ? JsonConvert.DeserializeObject<T>(json)! : (T)reader.GetValue(0));
        });
        return result;
    }

    private void Write(string table, string sql, params (string Name, object Value)[] parameters) =>
        Execute(write: true, command =>
        {
            Prepare(command, table, sql, parameters);
            command.ExecuteNonQuery();
        });

    private void Prepare(SqliteCommand command, string table, string sql, (string Name, object Value)[] parameters)
    {
        // A table created inside a transaction that is rolled back is gone again.
        if (command.Transaction != null || _createdTables.TryAdd(table, true))
        {
            command.CommandText = $"CREATE TABLE IF NOT EXISTS \"{table}\" (id TEXT PRIMARY KEY, json TEXT NOT NULL)";
            command.ExecuteNonQuery();
        }
        command.CommandText = string.Format(sql, table);
        command.Parameters.Clear();
        foreach (var (name, value) in parameters)
            command.Parameters.AddWithValue(name, value);
    }

    private void Execute(Action<SqliteCommand> action) => Execute(write: false, action);

    /// <summary>Inside a transaction scope, through its transaction from the first write on.</summary>
    private void Execute(bool write, Action<SqliteCommand> action)
    {
        var transaction = TransactionContext.Current;
        if (write) transaction?.BeginWrite(_connectionString);
        if (transaction?.Transaction != null)
        {
            using var transactionCommand = transaction.Connection!.CreateCommand();
            transactionCommand.Transaction = transaction.Transaction;
            action(transactionCommand);
            return;
        }
        using var connection = new SqliteConnection(_connectionString);
        connection.Open();
        using var command = connection.CreateCommand();
        action(command);
    }
}
