namespace TELMEVO.Notification.Orchestrator.Exceptions
{
    /// <summary>
    /// Thrown for events that cannot succeed, such as missing context, records or templates.
    /// </summary>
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
}
