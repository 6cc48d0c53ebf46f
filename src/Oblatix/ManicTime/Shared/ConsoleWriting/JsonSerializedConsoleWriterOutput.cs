/*
 * Writes console entries to standard output as one JSON object per completed line, and drops every
 * entry type other than Info and Error. Continued fragments collect in a shared buffer under a
 * lock until a line ending arrives.
 */
using System.Text;
using Newtonsoft.Json;

namespace Oblatix.ManicTime.Shared.ConsoleWriting;

public class JsonSerializedConsoleWriterOutput : IConsoleWriterOutput
{
    private readonly object _syncRoot = new();
    private readonly StringBuilder _continueOutputBuffer = new();

    public void Write(ConsoleWriterEntryType entryType, string entry, ConsoleLineEnding lineEnding)
    {
        lock (_syncRoot)
        {
            if (entryType != ConsoleWriterEntryType.Info && entryType != ConsoleWriterEntryType.Error)
                return;

            // Fragments accumulate across calls. For example, Write(Info, "a", Continue) followed
            // by Write(Info, "b", EndOfLine) prints one object whose Message is "ab" and whose
            // EntryType comes from the final call.
            _continueOutputBuffer.Append(entry);
            switch (lineEnding)
            {
                case ConsoleLineEnding.EndOfLine:
                    Console.WriteLine(JsonConvert.SerializeObject(new { EntryType = entryType.ToString(), Message = _continueOutputBuffer.ToString() }));
                    // Clearing after printing lets the next line start empty.
                    _continueOutputBuffer.Clear();
                    break;
                case ConsoleLineEnding.Continue:
                    // ignore, wait for more input
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(lineEnding), lineEnding, null);
            }
        }
    }
}
