/*
 * Exercises starting, stopping and restarting the server and how it keeps its data-protection
 * keys, including moving a damaged key file to a backup folder. It also covers Application
 * Insights sampling setup, the extended sampling processor and the key repository's name rules.
 * The rest covers the JSON console output and the NDJSON stream writer. Tests that capture output
 * swap Console.Out and always restore it in finally, because the console is shared by the whole
 * process.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Oblatix.ManicTime.Server.AppInsights;
using Oblatix.ManicTime.Server.Ui;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.ConsoleWriting;
using Oblatix.ManicTime.Shared.Ui;

namespace Server.Tests;

public class StartTests
{
    /// <summary>
    /// Sorted, so two lists compare by content whatever order the folder is enumerated in.
    /// </summary>
    private static string[] KeyFiles(TestServer server) =>
        Directory.GetFiles(Path.Combine(server.DataDir, "ManicTimeServerDataProtectionKeys")).Order().ToArray();

    [Fact]
    public async Task StartsAnswersStopsAndRestartsOnTheSameDatabaseAndKeys()
    {
        var output = new StringWriter();
        var console = Console.Out;
        Console.SetOut(output);
        try
        {
            using var server = new TestServer();
            // The root has no page, so NotFound here shows the server is answering requests.
            Assert.Equal(HttpStatusCode.NotFound, (await server.Client.GetAsync("/")).StatusCode);
            Assert.True(File.Exists(Path.Combine(server.DataDir, "Server.db")));
            var keys = KeyFiles(server);
            Assert.Single(keys);
            // The key file is encrypted on disk.
            Assert.DoesNotContain("<key", File.ReadAllText(keys[0]));

            server.Restart();
            // The restart reuses the existing key file instead of making a new one.
            Assert.Equal(keys, KeyFiles(server));
            // Taken before Stop so the check below can see what the storage service did on
            // stopping.
            var settings = server.Resolve<GlobalAppSettings>();
            server.Stop();
            // The startup services are stopped too: the storage service lets go of the database.
            Assert.Null(settings.Store);

            Assert.Contains("Listening on " + server.Url, server.Log);
            Assert.EndsWith("Application stopped." + Environment.NewLine, server.Log);
            // These lines reach the console redirected above, not only the server's log.
            Assert.Contains("started.", output.ToString());
            Assert.Contains("stopped.", output.ToString());
        }
        finally
        {
            Console.SetOut(console);
        }
    }

    [Fact]
    public void DamagedKeyFileIsLoggedAndMovedToTheBackupFolder()
    {
        using var server = new TestServer();
        // The server is stopped first so the damaged file is written while no server uses the
        // folder.
        server.Stop();
        var damaged = Path.Combine(server.DataDir, "ManicTimeServerDataProtectionKeys", "key-damaged.xml");
        File.WriteAllText(damaged, "not encrypted");

        // A second server on the same folder moves the unreadable file, content unchanged, into
        // the backup subfolder and logs the failure.
        using var restarted = new TestServer(new DirectoryInfo(server.Folder));
        Assert.False(File.Exists(damaged));
        Assert.Equal("not encrypted", File.ReadAllText(Path.Combine(Path.GetDirectoryName(damaged)!, "backup", "key-damaged.xml")));
        Assert.Contains("Failed to read key file", restarted.Log);
    }

    [Fact]
    public void SamplingIsConfiguredOnlyWhenSet()
    {
        using (var plain = new TestServer())
            Assert.DoesNotContain("Sampling enabled", plain.Log);
        // Arguments in command-line form set the sampling options, and the log shows them as JSON,
        // with 25 written as 25.0.
        using var sampled = new TestServer("--AppInsightsSampling:Percentage=25", "--AppInsightsSampling:ExcludedTypes:0=Request");
        Assert.Contains("Sampling enabled: {\"Percentage\":25.0,\"ExcludedTypes\":[\"Request\"]", sampled.Log);

        // With nothing sampled in, only the excluded types reach the channel.
        var channel = new Channel();
        // The list channel keeps sent telemetry in memory, so the assertion can see what passed
        // sampling.
        var configuration = new TelemetryConfiguration { TelemetryChannel = channel, ConnectionString = "InstrumentationKey=" + Guid.Empty };
        var services = new ServiceCollection().AddLogging().AddSingleton(configuration)
            .AddSingleton(Options.Create(new AppInsightsSamplingSettings { Percentage = 0, ExcludedTypes = ["Request", "Event"] }));
        new ApplicationBuilder(services.BuildServiceProvider()).ConfigureAppInsights();
        var client = new TelemetryClient(configuration);
        client.TrackRequest(new RequestTelemetry());
        client.TrackEvent("e");
        client.TrackTrace("t");
        // The trace is dropped while the request and the event, both excluded types, reach the
        // channel in the order they were sent.
        Assert.Equal(["RequestTelemetry", "EventTelemetry"], channel.Select(a => a.GetType().Name));
    }

    /// <summary>
    /// Flush and Dispose do nothing, because every item is already kept in the list.
    /// </summary>
    private sealed class Channel : List<ITelemetry>, ITelemetryChannel
    {
        public bool? DeveloperMode { get; set; }
        public string EndpointAddress { get; set; }
        public void Send(ITelemetry item) => Add(item);
        public void Flush()
        {
        }
        public void Dispose()
        {
        }
    }

    /// <summary>
    /// End of the processor chain, which discards everything; only the sampling percentage set on
    /// each item is checked.
    /// </summary>
    private sealed class Sink : ITelemetryProcessor
    {
        public void Process(ITelemetry item)
        {
        }
    }

    [Fact]
    public void ExtendedSamplingKeepsExcludedCategoriesAndSeverities()
    {
        // Categories starting with "Microsoft" and severities from Warning upward are kept out of
        // sampling.
        var processor = new ExtendedSamplingTelemetryProcessor(new Sink(), ["Microsoft"], SeverityLevel.Warning);
        double? Trace(SeverityLevel level, string category)
        {
            var trace = new TraceTelemetry("m", level);
            ((ISupportSampling)trace).SamplingPercentage = 10;
            trace.Properties["CategoryName"] = category;
            processor.Process(trace);
            return ((ISupportSampling)trace).SamplingPercentage;
        }

        // The category match ignores case and works by prefix, so these traces and the Error one
        // are raised to 100, while an Information trace from another category keeps its 10.
        Assert.Equal(100, Trace(SeverityLevel.Information, "microsoft.AspNetCore.Hosting"));
        Assert.Equal(100, Trace(SeverityLevel.Error, "Server"));
        Assert.Equal(10, Trace(SeverityLevel.Information, "Server"));
    }

    [Fact]
    public void RepositoryRefusesFriendlyNamesThatAreNoPlainFileNames()
    {
        using var server = new TestServer();
        var repository = server.Resolve<DirectoryXmlRepository>();
        // A name that climbs to a parent folder and an empty name both throw; a name of letters,
        // digits, hyphen and underscore is stored and read back.
        Assert.Throws<InvalidOperationException>(() => repository.StoreElement(new XElement("key"), "../evil"));
        Assert.Throws<InvalidOperationException>(() => repository.StoreElement(new XElement("key"), ""));
        repository.StoreElement(new XElement("key", "v"), "key-ok_1");
        Assert.Contains(repository.GetAllElements(), e => e.Value == "v");
    }

    [Fact]
    public void JsonConsoleJoinsContinuedEntriesIntoOneLine()
    {
        var output = new StringWriter();
        var console = Console.Out;
        Console.SetOut(output);
        try
        {
            var json = new JsonSerializedConsoleWriterOutput();
            // Continue holds the text back, and the next EndOfLine writes "a" and "b" together as
            // one JSON object.
            json.Write(ConsoleWriterEntryType.Info, "a", ConsoleLineEnding.Continue);
            json.Write(ConsoleWriterEntryType.Info, "b", ConsoleLineEnding.EndOfLine);
            json.Write(ConsoleWriterEntryType.Error, "c", ConsoleLineEnding.EndOfLine);
        }
        finally
        {
            Console.SetOut(console);
        }
        // Line endings are normalized so the comparison holds on every platform.
        Assert.Equal(
            "{\"EntryType\":\"Info\",\"Message\":\"ab\"}\n{\"EntryType\":\"Error\",\"Message\":\"c\"}\n",
            output.ToString().Replace("\r\n", "\n"));
    }

    [Fact]
    public void JsonConsoleOptionMakesEveryConsoleLineJson()
    {
        var output = new StringWriter();
        var console = Console.Out;
        Console.SetOut(output);
        try
        {
            // The server is disposed at once; its start messages are written while it is being
            // built.
            using var server = new TestServer("--json-console");
        }
        finally
        {
            // ConsoleWriter's output is static, so it is reset to plain text for the tests that
            // run after this one.
            ConsoleWriter.SetOutput(new PlainConsoleWriterOutput());
            Console.SetOut(console);
        }
        var lines = output.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries);
        Assert.Contains(lines, l => l.Contains("started."));
        // Every captured line parses as JSON, and each is an Info entry.
        Assert.All(lines, l => Assert.Equal("Info", JsonDocument.Parse(l).RootElement.GetProperty("EntryType").GetString()));
    }

    private static async IAsyncEnumerable<object> Items()
    {
        yield return new { Name = "a" };
        // The yield makes the second item arrive after a real asynchronous step.
        await Task.Yield();
        yield return new { Name = "b" };
    }

    [Fact]
    public async Task NdJsonStreamHasOneLineAnItemAndUiFormatterUsesUiOptions()
    {
        var stream = new MemoryStream();
        // Web casing turns Name into name, and every item, the last one included, ends with a
        // newline.
        await Items().WriteToNdJsonStreamAsync(stream);
        Assert.Equal("{\"name\":\"a\"}\n{\"name\":\"b\"}\n", Encoding.UTF8.GetString(stream.ToArray()));
        // The UI formatter holds the very same options instance, not a copy.
        Assert.Same(UiRequestJsonOptions.Default, UiRequestJsonOutputFormatter.Default.SerializerOptions);
    }
}
