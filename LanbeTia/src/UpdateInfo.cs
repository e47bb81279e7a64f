namespace LanbeTia;

/// <summary>An available update: its version, download address, expected SHA-256 and size,
/// release notes and minimum version.</summary>
public sealed record UpdateInfo(string Version, string Url, string Sha256, long Size, string Notes, string MinVersion);
