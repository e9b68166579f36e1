using System.Text;
using Microsoft.Extensions.Options;
using NsqSharp;
using TELMEVO.Notification.Orchestrator.Contracts;
using TELMEVO.Notification.Orchestrator.Publishing.Interfaces;
using TELMEVO.Notification.Orchestrator.Worker;

namespace TELMEVO.Notification.Orchestrator.Publishing;

public class NotificationDispatchPublisher : INotificationDispatchPublisher
{
    private readonly NsqOptions _options;
    
    private readonly Producer _producer;

    public NotificationDispatchPublisher(IOptions<NsqOptions> options)
    {
        _options = options.Value;
        // Both producers connect to the nsqd address from the Dlq options section, while this
        // class publishes to the dispatcher topic.
        _producer = new Producer(_options.Dlq.ProducerNsqdTcpAddress);
    }

    /// <summary>
    /// Each request becomes one UTF-8 JSON message, and the whole batch goes out in a single
    /// multi-publish call.
    /// </summary>
    public async Task DispatchAsync(List<NotificationDispatcherRequestDto> dispatchRequests, CancellationToken ct = default)
    {
        var messages = new List<byte[]>();
        foreach (var dispatchRequest in dispatchRequests)
        {
            var json = Newtonsoft.Json.JsonConvert.SerializeObject(dispatchRequest);
            var message = Encoding.UTF8.GetBytes(json);
            messages.Add(message);
        }
        // The token is not passed on, so cancellation does not stop a batch that has started.
        await _producer.MultiPublishAsync(_options.Dispatcher.Topic, messages).ConfigureAwait(false);
        
    }

   
}
