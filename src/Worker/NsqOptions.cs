/*
 * NSQ settings bound from the "Nsq" section: the consumed topic and channel with the consumer's
 * nsqd address, the dead-letter settings (attempt cap, backoff bounds, producer address and DLQ
 * topic) and the dispatcher topic.
 */
namespace TELMEVO.Notification.Orchestrator.Worker;

public class NsqOptions
{
    public const string SectionName = "Nsq";
    public string Topic { get; set; } = string.Empty;
    public string Channel { get; set; } = string.Empty;
    public string ConsumerNsqdTcpAddress { get; set; } = string.Empty;
    public DlqOptions Dlq { get; set; } = new();
    public DispatcherOptions Dispatcher { get; set; } = new();

    public class DlqOptions
    {
        public int MaxAttempts { get; set; }
        public int BaseBackoffSeconds { get; set; }
        public int MaxBackoffSeconds { get; set; }
        public string ProducerNsqdTcpAddress { get; set; } = string.Empty;
        public string DlqTopic { get; set; } = string.Empty;
    }

    public class DispatcherOptions
    {
        public string Topic { get; set; } = string.Empty;
    }
}
