using TalneRo.Core.Connectors.OAuth;

namespace TalneRo.Core.Connectors.Shining3D;

/// <summary>
/// What a Shining 3D authorization yields: the OAuth tokens, the lab's org code (null when the
/// account lists no factory) and the SDK connection token.
/// </summary>
public sealed record Shining3DOAuthExchangeResult(
    OAuthTokenSet TokenSet,
    string? LabOrgCode,
    string ConnectionToken);
