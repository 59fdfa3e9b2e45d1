namespace ZalvaRo.Windows.Core;

/// <summary>
/// Compares with System.Version, so "1.10.0" counts as newer than "1.9.0".
/// </summary>
public static class AppVersion
{
    /// <summary>True when <paramref name="candidate"/> is a newer
    /// a.b.c.d version than <paramref name="current"/>. Unparseable
    /// input reports false.</summary>
    public static bool IsNewer(string candidate, string current)
        => Version.TryParse(candidate, out var candidateVersion)
        && Version.TryParse(current, out var currentVersion)
        && candidateVersion > currentVersion;
}
