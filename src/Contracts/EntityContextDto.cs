namespace TELMEVO.Notification.Orchestrator.Contracts;

/// <summary>
/// Values are raw strings; workers parse IDs themselves and must handle text that is not a number.
/// </summary>
public class EntityContextDto
{
    /// <summary>
    /// Raw key/value pairs describing the entity identity/context
    /// (e.g., Id, SiteId, ContractorId). Workers read these to load the record.
    /// </summary>
    public Dictionary<string, string> Parameters { get; init; } = new();

    /// <summary>
    /// Convenience accessor that safely reads a parameter value, helping
    /// callers avoid guard clauses when an optional key may be absent.
    /// </summary>
    public string? Get(string key) =>
        Parameters.GetValueOrDefault(key);

    /// <summary>
    /// Attempts to read a parameter value and returns false if the key is missing,
    /// so callers can enforce required identifiers without deep null checks.
    /// </summary>
    public bool TryGet(string key, out string? value) =>
        Parameters.TryGetValue(key, out value);
}
