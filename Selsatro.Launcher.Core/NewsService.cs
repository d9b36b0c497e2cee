/*
 * Fetches the newest news articles through the shared API client and decides what to show from
 * them. NewsRules is pure. It picks the newest item only when it is later than a stored "last
 * seen" time, gives the newest timestamp so that value can be stored, and splits an item's notes
 * into short bullet lines.
 */
using System.Net.Http.Json;
using Selsatro.Launcher.Api;

namespace Selsatro.Launcher;

public sealed class NewsService
{
    private readonly ApiClient _api;

    public NewsService(ApiClient api) => _api = api;

    /// <summary>
    /// Asks the server for at most six news articles. The result wrapper is returned as is, so the
    /// caller must check it for success.
    /// </summary>
    public Task<ApiResult<NewsList>> LatestAsync(CancellationToken ct)
        => _api.GetAsync<NewsList>("/api/public/articles?kind=News&take=6", ct, false);
}

/// <summary>What the launcher owes the player, given their last look.</summary>
public static class NewsRules
{
    /// <summary>The newest item, only if it hasn't been announced before.</summary>
    public static NewsItem? ToAnnounce(IEnumerable<NewsItem> items, DateTimeOffset? lastSeen)
    {
        // Items are ordered by date here, so the input order does not matter. When lastSeen is
        // null nothing is announced, so the first run never shows a notice. If lastSeen is 10:00
        // and the newest item is 10:05, it is announced; an item at exactly 10:00 is not.
        var newest = items.OrderByDescending(i => i.PublishedAt).FirstOrDefault();
        if (newest is null || lastSeen is null) return null;
        return newest.PublishedAt > lastSeen ? newest : null;
    }

    /// <summary>
    /// The cast to nullable makes Max return null for an empty list instead of throwing.
    /// </summary>
    public static DateTimeOffset? Newest(IEnumerable<NewsItem> items)
        => items.Select(i => (DateTimeOffset?)i.PublishedAt).Max();

    /// <summary>The bullet lines of an item's notes (one change per line).</summary>
    public static IReadOnlyList<string> Lines(string? notes, int max = 6)
    {
        if (string.IsNullOrWhiteSpace(notes)) return Array.Empty<string>();
        // Blank lines are dropped and leading bullet marks are stripped. For example, "- Fixed
        // X\r\n\r\n* Added Y" gives "Fixed X" and "Added Y". A line made only of marks becomes
        // empty and is filtered out before the max cap applies.
        return notes.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(l => l.TrimStart('-', '*', '•', '·', '–', '—', ' ').Trim())
            .Where(l => l.Length > 0)
            .Take(max)
            .ToList();
    }
}
