/*
 * Writes an async sequence to a stream as newline-delimited JSON. Each item is serialized with the
 * non-indented UI options, then followed by a line feed and a flush, so the reader gets each
 * record as soon as it is produced.
 */
using Oblatix.ManicTime.Shared.Ui;
using System.Text.Json;

namespace Oblatix.ManicTime.Server.Ui;

public static class AsyncEnumerableUiRequestExtensions
{
    /// <summary>
    /// A single line-feed byte that ends each serialized record.
    /// </summary>
    static readonly byte[] NewLine = "\n"u8.ToArray();

    public static async Task WriteToNdJsonStreamAsync<T>(this IAsyncEnumerable<T> items, Stream stream, CancellationToken cancellationToken = default)
    {
        await foreach (var value in items.WithCancellation(cancellationToken))
        {
            await JsonSerializer.SerializeAsync(
                stream,
                value,
                typeof(T),
                UiRequestJsonOptions.DefaultNotIndented,
                // After write has started we cannot handle cancellation exception.
                CancellationToken.None);

            // There is no WriteByteAsync so use WriteAsync.
            await stream.WriteAsync(NewLine, cancellationToken);
            await stream.FlushAsync(cancellationToken);
        }
    }
}
