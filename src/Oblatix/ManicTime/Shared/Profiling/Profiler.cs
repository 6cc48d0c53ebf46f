/*
 * Collects timing totals per task name in a static dictionary. Each Profiler measures from
 * creation to disposal and adds one count and its elapsed time. ProfilerController.Stop logs every
 * name sorted by total time and then empties the totals.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Shared.Profiling;

/// <summary>Times a named task until it is disposed; the totals are logged when profiling stops.</summary>
public sealed class Profiler : IDisposable
{
    internal static readonly ConcurrentDictionary<string, (int Count, TimeSpan Total)> Totals = new();

    private readonly string _name;
    private readonly Stopwatch _stopwatch = Stopwatch.StartNew();

    private Profiler(string name)
    {
        _name = name;
    }

    public static Profiler NewTask(string name) => new(name);

    /// <summary>
    /// Without a name, the caller's member name is used.
    /// </summary>
    public static Profiler Task([CallerMemberName] string? name = null, object? data = null) => new(name ?? "");

    public void Dispose()
    {
        var elapsed = _stopwatch.Elapsed;
        // Two disposals of "X" taking 10 ms and 30 ms leave (2, 40 ms), logged as "X: 2x 40ms".
        Totals.AddOrUpdate(_name, (1, elapsed), (_, t) => (t.Count + 1, t.Total + elapsed));
    }
}

public static class ProfilerController
{
    public static void Stop(Func<TimeSpan> getAppTime)
    {
        var tasks = Profiler.Totals.OrderByDescending(a => a.Value.Total)
            .Select(a => $"{a.Key}: {a.Value.Count}x {a.Value.Total.TotalMilliseconds:0}ms");
        ApplicationLog.WriteInfo("Profiler stopped after " + getAppTime() + ". " + string.Join("; ", tasks));
        Profiler.Totals.Clear();
    }
}
