/*
 * The work permit handler throws this type for a missing context, permit, template or recipients.
 * It offers only the three standard Exception constructors.
 */
namespace TELMEVO.Notification.Orchestrator.Exceptions;

public class PermanentOrchestratorException : Exception
{
    public PermanentOrchestratorException()
    {
    }

    public PermanentOrchestratorException(string message)
        : base(message)
    {
    }

    public PermanentOrchestratorException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
