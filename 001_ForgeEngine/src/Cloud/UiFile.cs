namespace Forge.Engine.Cloud;

/// A UI file: its path, sha256 and size.
public sealed record UiFile(string Path, string Sha256, long Size);
