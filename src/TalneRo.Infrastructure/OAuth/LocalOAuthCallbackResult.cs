namespace TalneRo.Infrastructure.OAuth;

/// <summary>
/// What the browser's redirect carried. QueryValues ignores the case of its keys.
/// </summary>
public sealed class LocalOAuthCallbackResult
{
    public string? Code { get; init; }

    public string? State { get; init; }

    public string? Error { get; init; }

    public string RawPathAndQuery { get; init; } = string.Empty;

    public IReadOnlyDictionary<string, string> QueryValues { get; init; } =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A code came back and no error did.
    /// </summary>
    public bool IsSuccess => !string.IsNullOrWhiteSpace(Code) && string.IsNullOrWhiteSpace(Error);
}
