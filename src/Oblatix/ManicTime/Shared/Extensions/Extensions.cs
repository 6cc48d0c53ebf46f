using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Shared.Extensions;

/// <summary>
/// Logging that keeps personal data out of the normal log: the normal message has none, the task
/// writes the detailed one.
/// </summary>
public static class LoggerExtensions
{
    public static async Task LogInBothPiiAndNonPiiModeAsync(this ILogger logger, object? normalLogLevelIssue, string normalLogLevelMessage, Func<Task> task)
    {
        logger.LogInformation(normalLogLevelMessage);
        await task();
    }

    public static async Task LogWarningInBothPiiAndNonPiiModeAsync(this ILogger logger, object? normalLogLevelIssue, string normalLogLevelMessage, Func<Task> task)
    {
        logger.LogWarning(normalLogLevelMessage);
        await task();
    }

    public static async Task LogErrorInBothPiiAndNonPiiModeAsync(this ILogger logger, object? normalLogLevelIssue, string normalLogLevelMessage, Func<Task> task)
    {
        logger.LogError(normalLogLevelMessage);
        await task();
    }

    public static Task LogInformationAsync(this ILogger logger, string message, bool excludePii)
    {
        logger.LogInformation(message);
        return Task.CompletedTask;
    }

    public static Task LogWarningAsync(this ILogger logger, string message, bool excludePii)
    {
        logger.LogWarning(message);
        return Task.CompletedTask;
    }

    public static Task LogErrorAsync(this ILogger logger, Exception exception, string message, bool excludePii)
    {
        logger.LogError(exception, message);
        return Task.CompletedTask;
    }
}

public static class ValueExtensions
{
    /// <summary>The user name of a user known only by its GUID.</summary>
    public static string ToProMTUsername(this Guid guid) => "user-" + guid.ToString("N");

    public static IEnumerable<T> ExceptNull<T>(this IEnumerable<T?> items) where T : class => items.Where(a => a != null)!;
}
