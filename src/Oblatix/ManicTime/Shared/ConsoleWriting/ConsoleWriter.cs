/*
 * Routes console output through one replaceable sink. ConsoleWriter.Info and, after SetOutput,
 * anything written to Console.Out reach the sink. A thread-static flag marks when the sink itself
 * is writing, and those writes go straight to the real console, so a sink that writes to
 * Console.Out does not loop back into itself. Console.Error is not redirected.
 */
namespace Oblatix.ManicTime.Shared.ConsoleWriting;

public enum ConsoleWriterEntryType
{
    Info,
    Error
}

public enum ConsoleLineEnding
{
    EndOfLine,
    Continue
}

public interface IConsoleWriterOutput
{
    void Write(ConsoleWriterEntryType entryType, string entry, ConsoleLineEnding lineEnding);
}

public class PlainConsoleWriterOutput : IConsoleWriterOutput
{
    public void Write(ConsoleWriterEntryType entryType, string entry, ConsoleLineEnding lineEnding)
    {
        // Errors go to standard error and everything else to Console.Out, which after SetOutput is
        // the redirecting writer.
        var writer = entryType == ConsoleWriterEntryType.Error ? Console.Error : Console.Out;
        if (lineEnding == ConsoleLineEnding.EndOfLine) writer.WriteLine(entry);
        else writer.Write(entry);
    }
}

public static class ConsoleWriter
{
    private static IConsoleWriterOutput s_output = new PlainConsoleWriterOutput();

    /// <summary>
    /// Sends every console line to the output, including lines written straight to Console.Out.
    /// </summary>
    public static void SetOutput(IConsoleWriterOutput output)
    {
        s_output = output;
        Console.SetOut(new RedirectingWriter(Console.Out));
    }

    public static void Info(string message) => Write(ConsoleWriterEntryType.Info, message, ConsoleLineEnding.EndOfLine);

    /// <summary>
    /// The flag is per thread, so a thread writing to the console while another thread is inside
    /// the sink is still routed through the sink.
    /// </summary>
    [ThreadStatic] private static bool t_inOutput;

    private static void Write(ConsoleWriterEntryType entryType, string entry, ConsoleLineEnding lineEnding)
    {
        t_inOutput = true;
        try
        {
            s_output.Write(entryType, entry, lineEnding);
        }
        finally
        {
            // The flag is cleared in finally, so an exception from the sink does not leave later
            // console writes on this thread bypassing it.
            t_inOutput = false;
        }
    }

    private sealed class RedirectingWriter(TextWriter original) : TextWriter
    {
        public override System.Text.Encoding Encoding => original.Encoding;

        /// <summary>
        /// Single characters become Continue entries, one sink call per character.
        /// </summary>
        public override void Write(char value) => Write(value.ToString());

        public override void Write(string? value) => Forward(value ?? "", ConsoleLineEnding.Continue);

        public override void WriteLine(string? value) => Forward(value ?? "", ConsoleLineEnding.EndOfLine);

        public override void WriteLine() => Forward("", ConsoleLineEnding.EndOfLine);

        private void Forward(string value, ConsoleLineEnding lineEnding)
        {
            // What the output itself writes goes to the real console.
            if (t_inOutput)
            {
                if (lineEnding == ConsoleLineEnding.EndOfLine) original.WriteLine(value);
                else original.Write(value);
                original.Flush();
                return;
            }
            ConsoleWriter.Write(ConsoleWriterEntryType.Info, value, lineEnding);
        }
    }
}
