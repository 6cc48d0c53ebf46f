/*
 * Sends mail over SMTP and keeps a NotificationRecord of each attempt. SendAsync reads the
 * settings once per call and opens a separate connection for each message. It fills in the
 * configured sender when a message has none, and saves a record after every message whether it was
 * sent or not. DeleteAllForUser removes the records addressed to a user's email.
 */
using MailKit.Net.Smtp;
using MailKit.Security;
using Microsoft.Extensions.Logging;
using MimeKit;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Storage;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Notifications;

/// <summary>A mail that was sent, or failed to be.</summary>
public class NotificationRecord : IStoredRecord
{
    public int Id { get; set; }
    public string[] Recipients { get; set; } = [];
    public string Subject { get; set; } = "";
    public DateTime SentAt { get; set; }
    public string? Error { get; set; }
}

/// <summary>Sends mails over SMTP (settings Mail:Host, Mail:Port, Mail:From) and keeps a record of each.</summary>
public class NotificationService(JsonStore store, GlobalAppSettings settings, IUserDatabase userDatabase, ILogger<NotificationService> logger)
    : RecordDatabase<NotificationRecord>(store, "Notifications")
{
    public async Task SendAsync(MimeMessage[] messages, CancellationToken cancellationToken)
    {
        var snapshot = settings.GetSnapshot();
        foreach (var message in messages)
        {
            // Stays null on success, so a record without Error means the message was sent.
            string? error = null;
            try
            {
                if (message.From.Count == 0)
                    message.From.Add(MailboxAddress.Parse(snapshot.Get<string>("Mail:From")));
                using var client = new SmtpClient();
                // SecureSocketOptions.None makes the connection without TLS. Host and port come
                // from the snapshot taken at the start of the call.
                await client.ConnectAsync(snapshot.Get<string>("Mail:Host"), snapshot.Get<int>("Mail:Port"), SecureSocketOptions.None, cancellationToken);
                await client.SendAsync(message, cancellationToken);
                await client.DisconnectAsync(true, cancellationToken);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // Cancellation is not caught, so it ends the loop without saving a record for the
                // current message. Any other failure is logged and its message stored, and the
                // loop goes on to the next mail.
                error = exception.Message;
                logger.LogError(exception, "Sending mail '{Subject}' failed", message.Subject);
            }
            await SaveAsync(new NotificationRecord
            {
                Recipients = message.To.Mailboxes.Select(a => a.Address).ToArray(), Subject = message.Subject, SentAt = DateTime.UtcNow, Error = error,
            }, cancellationToken);
        }
    }

    /// <summary>Drops the records of the mails addressed to the user.</summary>
    public async Task DeleteAllForUser(int userId, CancellationToken cancellationToken)
    {
        // If there is no such user, or the user has no email, nothing is deleted. Recipients are
        // matched without regard to case.
        var email = (await userDatabase.GetUsersAsync(cancellationToken, userId)).SingleOrDefault()?.Email;
        if (email != null)
            await DeleteWhereAsync(a => a.Recipients.Contains(email, StringComparer.OrdinalIgnoreCase));
    }
}
