/*
 * Holds announcements shown in rotation and resolves each one's link into an http, https or
 * server-relative Uri, or null.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalvaRo.Windows.Core;

public record AnnouncementFeed(int RotateSeconds, List<Announcement> Items)
{
    public const int DefaultSeconds = 7;

    /// <summary>
    /// Zero or below uses 7 seconds; other values clamp to 4–30, so 2 gives 4 and 45 gives 30.
    /// </summary>
    public TimeSpan Interval => TimeSpan.FromSeconds(RotateSeconds <= 0 ? DefaultSeconds : Math.Clamp(RotateSeconds, 4, 30));
}

public record Announcement(string Id, string Kind, string Text, string? LinkText, string? LinkUrl)
{
    public Uri? ResolveLink(Uri server)
    {
        var l = LinkUrl?.Trim();
        if (string.IsNullOrEmpty(l) || l.Any(char.IsWhiteSpace)) return null;
        if (l.StartsWith('/'))
            return l.StartsWith("//") || l.StartsWith("/\\") ? null : new Uri(server, l);
        return Uri.TryCreate(l, UriKind.Absolute, out var u) && (u.Scheme == Uri.UriSchemeHttps || u.Scheme == Uri.UriSchemeHttp) ? u : null;
    }
}
