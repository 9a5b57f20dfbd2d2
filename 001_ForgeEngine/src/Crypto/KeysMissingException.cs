using System;

namespace Forge.Engine.Crypto;

/// <summary>Thrown when a cipher is built from keys that lack the set it needs.</summary>
public sealed partial class KeysMissingException(string kind) : Exception($"the {kind} keys are not set up")
{
    /// <summary>Which set of keys was missing, such as <c>NG</c>.</summary>
    public string Kind { get; } = kind;
}
