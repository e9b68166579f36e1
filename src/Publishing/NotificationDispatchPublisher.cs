/*
 * Publishes built dispatch requests to NSQ. Each request is serialised to JSON, encoded as UTF-8,
 * and the whole batch is sent in one multi-publish to the dispatcher topic, one message per
 * request in list order.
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
    public class NotificationDispatchPublisher : INotificationDispatchPublisher
    {
        private readonly NsqOptions _options;
        private readonly Producer _producer;
        public NotificationDispatchPublisher(IOptions<NsqOptions> options)
        {
            _options = options.Value;
            // The producer connects to the nsqd address held in the Dlq section of NsqOptions;
            // NsqDlqPublisher reads its producer address from the same setting.
            _producer = new Producer(_options.Dlq.ProducerNsqdTcpAddress);
        }

        public async Task DispatchAsync(List<NotificationDispatcherRequestDto> dispatchRequests, CancellationToken ct = default)
        {
            var messages = new List<byte[]>();
            foreach (var item in dispatchRequests)
            {
                var json = JsonConvert.SerializeObject(item);
                var body = Encoding.UTF8.GetBytes(json);
                messages.Add(body);
            }
            // All bodies go to the topic named in the Dispatcher settings in a single call, and
            // any failure surfaces from this await.
            await _producer
                .MultiPublishAsync(_options.Dispatcher.Topic, messages)
                .ConfigureAwait(false);
        }
    }
}
