/*
 * Consumes queued notification events one at a time: each body is decoded, logged, deserialized
 * and passed to an event router taken from a new dependency-injection scope. A permanent failure
 * goes straight to the dead-letter queue. Any other exception is requeued with a growing delay
 * until the configured attempt limit, then dead-lettered. Dead-lettering publishes an envelope
 * holding the original body and error details, and only then finishes the message.
 */
using Microsoft.Extensions.DependencyInjection;
using NsqSharp;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using TELMEVO.Notification.Orchestrator.Exceptions;
using TELMEVO.Notification.Orchestrator.Contracts;
using TELMEVO.Notification.Orchestrator.Policies;
using TELMEVO.Notification.Orchestrator.Publishing.Interfaces;
using TELMEVO.Notification.Orchestrator.Routing.Interfaces;
using Serilog;

namespace TELMEVO.Notification.Orchestrator.Worker;

public class OrchestratorMessageHandler : IHandler
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly Serilog.ILogger _logger;
    /// <summary>
    /// Provides the topic and channel recorded in the envelope, and the Dlq settings that cap
    /// attempts and bound the backoff.
    /// </summary>
    private readonly NsqOptions _options;
    private readonly INsqDlqPublisher _dlq;

    

    public OrchestratorMessageHandler(
        IServiceScopeFactory scopeFactory,
        Serilog.ILogger logger,
        IOptions<NsqOptions> options,
        INsqDlqPublisher dlq
    )
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
        _options = options.Value;
        _dlq = dlq;
    }

    public void HandleMessage(IMessage message)
    {
        // On .NET 8 Encoding.Default is UTF-8. The body is decoded before the try block so both
        // catch blocks can put it in the envelope.
        var raw = System.Text.Encoding.Default.GetString(message.Body);
        try
        {
            // Suppress the raw body when it carries non-TELMEVO recipient
            // addresses, keeping them out of log sinks.
            var loggableMessage = raw.Contains("\"NonTelmevoRecipients\":[")
                ? "(body withheld: carries non-TELMEVO recipient addresses)"
                : raw;
            _logger.Information(
                "Notification event with message ID {MessageId} received: {Notification}",
                message.Id,
                loggableMessage
            );
            // A scope per message gives the router and its scoped dependencies new instances,
            // which are disposed once the message is handled.
            using (var scope = _scopeFactory.CreateScope())
            {
                var eventRouter = scope.ServiceProvider.GetRequiredService<IEventRouter>();
                // A body holding only the JSON literal null yields null and is treated as
                // permanent, so it skips retries. Malformed JSON throws a Newtonsoft exception
                // instead, which takes the retry path below.
                var notificationEvent =
                    JsonConvert.DeserializeObject<NotificationEventDto>(raw)
                    ?? throw new PermanentOrchestratorException("Invalid raw event JSON payload");
                // HandleMessage is synchronous, so it blocks on the router task. Finish is reached
                // only if routing completes without throwing.
                eventRouter.ExecuteAsync(message.Id, notificationEvent).GetAwaiter().GetResult();
                message.Finish();
            }
        }
        catch (PermanentOrchestratorException ex)
        {
            SendToDlqAndFinish(message, raw, ex);
        }
        catch (Exception ex)
        {
            _logger.Error(
                "Dispatch failed for message ID " + message.Id + " at attempt {message.Attempts} and exception: {ex.Message}",
                ex
            );

            // For example, with MaxAttempts 5, failures on attempts 1 to 4 are requeued and the
            // fifth failure is dead-lettered.
            if (message.Attempts >= _options.Dlq.MaxAttempts)
            {
                SendToDlqAndFinish(message, raw, ex);
                return;
            }

            // The delay is computed for the attempt about to run, not the one that just failed.
            var nextAttempt = message.Attempts + 1;
            var backoffDelay = NsqEventRetryPolicy.ExponentialBackoff(
                nextAttempt,
                _options.Dlq.BaseBackoffSeconds,
                _options.Dlq.MaxBackoffSeconds
            );

            message.Requeue(backoffDelay);
            _logger.Information("Requeued message ID " + message.Id);
        }
    }

    public void LogFailedMessage(IMessage message)
    {
        try
        {
            _logger.Error("Handling failed for message ID " + message.Id);
            var raw = System.Text.Encoding.Default.GetString(message.Body);
            // There is no exception here, so the envelope's error fields are null.
            SendToDlqAndFinish(message, raw, null);
        }
        catch (Exception ex)
        {
            _logger.Fatal("Unexpected error occurred: " + ex.Message, ex);
        }
    }

    private void SendToDlqAndFinish(IMessage message, string raw, Exception? ex)
    {
        try
        {
            _logger.Information("Sending message ID " + message.Id + " to DLQ");
            var envelope = new DeadLetterEnvelopeDto
            {
                SourceTopic = _options.Topic,
                SourceChannel = _options.Channel,
                FailedAtUtc = DateTime.UtcNow,
                ErrorType = ex?.GetType().FullName ?? ex?.GetType().Name,
                ErrorMessage = ex?.Message,
                StackTrace = ex?.StackTrace,
                Attempts = message.Attempts,
                OriginalBody = raw
            };

            var envelopeJson = JsonConvert.SerializeObject(envelope);
            var loggableEnvelope = raw != null && raw.Contains("\"NonTelmevoRecipients\":[")
                ? "(body withheld: carries non-TELMEVO recipient addresses)"
                : envelopeJson;
            _logger.Information("Dead letter envelope for DLQ message: " + loggableEnvelope);

            // Finish comes after the publish, so a failed publish lands in the catch below, which
            // rethrows so the consumer puts the unfinished message back rather than taking it as handled.
            _dlq.PublishAsync(envelope).GetAwaiter().GetResult();
            _logger.Information("Sent message ID " + message.Id + " to DLQ");
            message.Finish();
        }
        catch (Exception dlqException)
        {
            _logger.Fatal("Unexpected error occurred: " + dlqException.Message, dlqException);
            throw;
        }
    }
}
