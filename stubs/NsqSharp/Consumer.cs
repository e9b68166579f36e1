// Stand-in for the NsqSharp client library and an nsqd server: polls a topic's spool folder, claims
// each due file by moving it into the channel's in-flight folder, and hands it to the handlers.
// Finish deletes it; Requeue, a throwing handler or an unanswered message puts it back with one
// more attempt and a not-before time.
namespace NsqSharp;

public class Consumer
{
    private static readonly TimeSpan DefaultRequeueDelay = TimeSpan.FromSeconds(1);
    private readonly string _topic;
    private readonly string _channel;
    private readonly List<IHandler> _handlers = new();
    private volatile bool _stopping;
    private Thread? _thread;

    public Consumer(string topic, string channel)
    {
        _topic = topic;
        _channel = channel;
    }

    public void AddHandler(IHandler handler) => _handlers.Add(handler);

    public void ConnectToNsqd(string nsqdAddress)
    {
        var folder = Spool.TopicFolder(nsqdAddress, _topic);
        var inFlight = Path.Combine(folder, "." + _channel);
        Directory.CreateDirectory(inFlight);
        _thread = new Thread(() => Poll(folder, inFlight)) { IsBackground = true, Name = "nsq-" + _topic };
        _thread.Start();
    }

    public void Stop()
    {
        _stopping = true;
        _thread?.Join();
    }

    private void Poll(string folder, string inFlight)
    {
        while (!_stopping)
        {
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var due = Directory.GetFiles(folder, "*.msg")
                .Select(Path.GetFileName)
                .Where(name => Spool.TryParse(name!, out _, out _, out var notBefore) && notBefore <= now)
                .OrderBy(name => File.GetLastWriteTimeUtc(Path.Combine(folder, name!)))
                .ToList();
            foreach (var name in due)
            {
                if (_stopping) return;
                var claimed = Path.Combine(inFlight, name!);
                try
                {
                    File.Move(Path.Combine(folder, name!), claimed);
                }
                catch (IOException)
                {
                    continue;
                }
                Spool.TryParse(name!, out var id, out var attempts, out _);
                var message = new SpoolMessage(id, attempts + 1, File.ReadAllBytes(claimed));
                foreach (var handler in _handlers)
                {
                    try
                    {
                        handler.HandleMessage(message);
                    }
                    catch (Exception)
                    {
                        message.Requeue(DefaultRequeueDelay);
                    }
                }
                // In this stub, a handler that returns without calling Finish or Requeue gets its
                // message requeued after one second. In NsqSharp, by default, a message is
                // finished automatically when its handler returns without throwing.
                if (message.RequeueDelay == null && !message.Finished)
                    message.Requeue(DefaultRequeueDelay);
                if (message.Finished)
                {
                    File.Delete(claimed);
                    continue;
                }
                var notBefore = DateTimeOffset.UtcNow.Add(message.RequeueDelay!.Value).ToUnixTimeMilliseconds();
                File.Move(claimed, Path.Combine(folder, Spool.FileName(id, message.Attempts, notBefore)));
            }
            Thread.Sleep(100);
        }
    }

    private sealed class SpoolMessage(string id, int attempts, byte[] body) : IMessage
    {
        public byte[] Body { get; } = body;
        public string Id { get; } = id;
        public int Attempts { get; } = attempts;
        public bool Finished { get; private set; }
        public TimeSpan? RequeueDelay { get; private set; }

        public void Finish() => Finished = true;

        public void Requeue(TimeSpan delay) => RequeueDelay ??= delay;
    }
}
