namespace Oblatix.ManicTime.Shared.AsyncHelpers;

/// <summary>Runs the delegates one at a time.</summary>
public class AsyncLockWithKey
{
    private readonly SemaphoreSlim _semaphore = new(1, 1);

    /// <summary>One lock serves every key.</summary>
    public AsyncLockWithKey(bool singleLock)
    {
    }

    public async Task<T> ExecuteAsync<T>(Func<Task<T>> action, CancellationToken cancellationToken)
    {
        await _semaphore.WaitAsync(cancellationToken);
        try
        {
            return await action();
        }
        finally
        {
            _semaphore.Release();
        }
    }
}
