/*
 * Stands in for an SMTP server in tests. It listens on loopback at a port the system picks, serves
 * one client at a time in a background loop, answers every command with success, and keeps each
 * DATA body in Messages. Tests point the mail settings at Port and read Messages after sending.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Server.Tests;

/// <summary>A minimal SMTP server on 127.0.0.1 that keeps every message it receives.</summary>
public sealed class SmtpSink : IDisposable
{
    /// <summary>
    /// Port 0 lets the system choose a free port, which Port reads back once the listener has
    /// started.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);

    public SmtpSink()
    {
        _listener.Start();
        // The loop runs untracked in the background; Dispose stops the listener, so the pending
        // accept throws and the loop ends.
        _ = Task.Run(AcceptAsync);
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;
    /// <summary>
    /// The background loop adds bodies to this list while holding a lock on the list itself.
    /// </summary>
    public List<string> Messages { get; } = [];

    private async Task AcceptAsync()
    {
        while (true)
        {
            using var client = await _listener.AcceptTcpClientAsync();
            using var reader = new StreamReader(client.GetStream(), Encoding.ASCII);
            await using var writer = new StreamWriter(client.GetStream(), Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" };
            await writer.WriteLineAsync("220 sink");
            // Only the first word of each line counts, upper-cased; a null line means the client
            // closed the connection.
            for (var line = await reader.ReadLineAsync(); line != null; line = await reader.ReadLineAsync())
            {
                var command = line.Split(' ')[0].ToUpperInvariant();
                if (command == "DATA")
                {
                    await writer.WriteLineAsync("354 go on");
                    var data = new StringBuilder();
                    // Body lines are collected until a line holding only a dot, and each is stored
                    // as it was received.
                    for (var l = await reader.ReadLineAsync(); l != "."; l = await reader.ReadLineAsync())
                        data.AppendLine(l);
                    lock (Messages) Messages.Add(data.ToString());
                    await writer.WriteLineAsync("250 kept");
                }
                else if (command == "QUIT")
                {
                    await writer.WriteLineAsync("221 bye");
                    break;
                }
                else
                    await writer.WriteLineAsync("250 ok");
            }
        }
    }

    public void Dispose() => _listener.Stop();
}
