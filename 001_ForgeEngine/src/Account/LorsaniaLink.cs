namespace Forge.Engine.Account;

/// <summary>Device link answers; `Token` in a done answer is a bearer to be stored.</summary>
public sealed record LinkStart(string Secret, string Code, string Url, int Every, int Expires);

/// <summary>
/// Until defaults to 0 when the answer carries no expiry.
/// </summary>
public sealed record LinkAnswer(LinkState State,
    string? Token = null, string? Device = null, string? Email = null, long Until = 0);

/// <summary>
/// Key and Email stay null unless the answer supplies them.
/// </summary>
public sealed record TokenAnswer(TokenState State, string? Key = null, string? Email = null);
