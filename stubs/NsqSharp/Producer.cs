// Stand-in for the NsqSharp client library and an nsqd server: publishing writes one spool file a
// message. The nsqd address names the spool folder on this machine.
namespace NsqSharp;

public class Producer
{
    private readonly string _root;

    public Producer(string nsqdAddress)
    {
        _root = nsqdAddress;
    }

    public void Publish(string topic, byte[] message)
    {
        Spool.Write(Spool.TopicFolder(_root, topic), Guid.NewGuid().ToString("N")[..16], 0, 0, message);
    }

    public Task MultiPublishAsync(string topic, IEnumerable<byte[]> messages)
    {
        foreach (var message in messages)
            Publish(topic, message);
        return Task.CompletedTask;
    }
}
