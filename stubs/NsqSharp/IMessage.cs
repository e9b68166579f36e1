// Stand-in for the NsqSharp client library and an nsqd server: one message read from the spool.
namespace NsqSharp;

public interface IMessage
{
    byte[] Body { get; }
    string Id { get; }
    /// <summary>Deliveries so far, this one included (1 on the first delivery).</summary>
    int Attempts { get; }
    void Finish();
    void Requeue(TimeSpan delay);
}
