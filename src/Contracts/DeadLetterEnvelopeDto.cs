namespace TELMEVO.Notification.Orchestrator.Contracts
{
    /// <summary>
    /// Envelope written to the DLQ topic when a handler fails after exhausting
    /// retries. Carries enough context for a downstream operator or replay job
    /// to inspect what failed without needing to re-derive it from logs.
    /// </summary>
    public class DeadLetterEnvelopeDto
    {
        /// <summary>The source NSQ topic the failed message was consumed from.</summary>
        public string SourceTopic { get; init; }

        /// <summary>The source NSQ channel the failed message was consumed on.</summary>
        public string SourceChannel { get; init; }

        /// <summary>UTC timestamp at which the failure was recorded.</summary>
        public DateTime FailedAtUtc { get; init; }

        /// <summary>Number of attempts made before giving up.</summary>
        public int Attempts { get; init; }

        /// <summary>Exception type name of the last failure, if available.</summary>
        public string ErrorType { get; init; }

        /// <summary>Exception message of the last failure, if available.</summary>
        public string ErrorMessage { get; init; }

        /// <summary>Exception stack trace of the last failure, if available.</summary>
        public string StackTrace { get; init; }

        /// <summary>The original message body that failed to process.</summary>
        public string OriginalBody { get; init; }
    }
}
