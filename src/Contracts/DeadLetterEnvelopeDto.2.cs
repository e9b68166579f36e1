namespace TELMEVO.Notification.Orchestrator.Contracts
{
    /// <summary>
    /// Wraps a message that failed after retries, so it can be inspected or replayed; OriginalBody
    /// holds the unmodified payload.
    /// </summary>
    public class DeadLetterEnvelopeDto
    {
        public string SourceTopic { get; init; } = null!;
        public string SourceChannel { get; init; } = null!;
        public DateTime FailedAtUtc { get; init; }
        /// <summary>
        /// The number of tries made before the message was moved here.
        /// </summary>
        public int Attempts { get; init; }
        public string ErrorType { get; init; } = null!;
        public string ErrorMessage { get; init; } = null!;
        public string? StackTrace { get; init; }
        public string OriginalBody { get; init; } = null!;
    }
}
