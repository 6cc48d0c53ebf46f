using Microsoft.Data.Sqlite;

namespace Oblatix.ManicTime.Shared.Infra;

public static class CrossPlatformConstants
{
    /// <summary>The software's web site, for mails; set with the environment variable Server_SoftwareSiteUrl.</summary>
    public static string SoftwareSiteUrl => Environment.GetEnvironmentVariable("Server_SoftwareSiteUrl") ?? "";
}

/// <summary>
/// One ambient SQLite transaction per async flow: inside Begin(), the stores' reads and writes go
/// through it from the first write on; CommitAsync commits what was written since the last commit,
/// RollbackAsync undoes it, and leaving the scope undoes what was not committed.
/// </summary>
public static class TransactionContext
{
    private static readonly AsyncLocal<Holder?> s_current = new();

    internal static Holder? Current => s_current.Value;

    public static IDisposable Begin()
    {
        var previous = s_current.Value;
        var holder = new Holder();
        s_current.Value = holder;
        return new Scope(() =>
        {
            holder.End(commit: false);
            s_current.Value = previous;
        });
    }

    public static Task CommitAsync(CancellationToken cancellationToken = default)
    {
        s_current.Value?.End(commit: true);
        return Task.CompletedTask;
    }

    public static Task RollbackAsync(string errorMessage, bool excludePii, CancellationToken cancellationToken = default)
    {
        s_current.Value?.End(commit: false);
        Logging.ApplicationLog.WriteInfo("Rolled back: " + errorMessage);
        return Task.CompletedTask;
    }

    internal sealed class Holder
    {
        public SqliteConnection? Connection { get; private set; }
        public SqliteTransaction? Transaction { get; private set; }

        public void BeginWrite(string connectionString)
        {
            if (Transaction != null) return;
            Connection = new SqliteConnection(connectionString);
            Connection.Open();
            Transaction = Connection.BeginTransaction(deferred: false);
        }

        public void End(bool commit)
        {
            if (commit) Transaction?.Commit();
            else Transaction?.Rollback();
            Transaction?.Dispose();
            Connection?.Dispose();
            Transaction = null;
            Connection = null;
        }
    }
}

/// <summary>Ends an ambient context (a transaction's or a user's) when it is disposed.</summary>
internal sealed class Scope(Action dispose) : IDisposable
{
    public void Dispose() => dispose();
}
