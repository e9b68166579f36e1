using System.Text;
using Microsoft.Extensions.Options;
using NsqSharp;
using TELMEVO.Notification.Orchestrator.Contracts;
using TELMEVO.Notification.Orchestrator.Publishing.Interfaces;
using TELMEVO.Notification.Orchestrator.Worker;

namespace TELMEVO.Notification.Orchestrator.Publishing;

public class NsqDlqPublisher : INsqDlqPublisher
{
    private readonly NsqOptions _options;
    
    private readonly Producer _producer;

    public NsqDlqPublisher(IOptions<NsqOptions> options)
    {
        _options = options.Value;
        _producer = new Producer(_options.Dlq.ProducerNsqdTcpAddress);
    }

    /// <summary>
    /// The message is published synchronously before the completed task is returned, so publish
    /// errors surface as exceptions from this call and the token is never consulted.
    /// </summary>
    public Task PublishAsync(DeadLetterEnvelopeDto envelope, CancellationToken ct = default)
    {
        var json = Newtonsoft.Json.JsonConvert.SerializeObject(envelope);
        var message = Encoding.UTF8.GetBytes(json);
        _producer.Publish(_options.Dlq.DlqTopic, message);
        return Task.CompletedTask;
    }
}
