// Stand-in for the NsqSharp client library and an nsqd server: the handler contract the consumer calls.
namespace NsqSharp;

public interface IHandler
{
    void HandleMessage(IMessage message);

    void LogFailedMessage(IMessage message);
}
