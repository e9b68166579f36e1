/*
 * Sends a failed event's dead-letter envelope to NSQ, serialised as UTF-8 JSON to the topic named
 * in the Dlq settings.
 */
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using NsqSharp;
using TELMEVO.Notification.Orchestrator.Contracts;
using TELMEVO.Notification.Orchestrator.Publishing.Interfaces;
using TELMEVO.Notification.Orchestrator.Worker;
using System.Text;

namespace TELMEVO.Notification.Orchestrator.Publishing
{
    public class NsqDlqPublisher : INsqDlqPublisher
    {
        private readonly NsqOptions _options;
        private readonly Producer _producer;

        public NsqDlqPublisher(IOptions<NsqOptions> options)
        {
            _options = options.Value;
            _producer = new Producer(_options.Dlq.ProducerNsqdTcpAddress);
        }

        public Task PublishAsync(DeadLetterEnvelopeDto envelope, CancellationToken ct = default)
        {
            var json = JsonConvert.SerializeObject(envelope);
            var body = Encoding.UTF8.GetBytes(json);
            // Publish runs synchronously and the returned task is already completed, so any
            // publish exception is thrown directly from PublishAsync rather than through the task.
            _producer.Publish(_options.Dlq.DlqTopic, body);
            return Task.CompletedTask;
        }

    }

}
