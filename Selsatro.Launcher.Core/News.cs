/*
 * Records that article replies are read into. TitleFor and SummaryFor return the English text when
 * the launcher is not in Persian and that text is not blank, and the plain Title and Summary
 * otherwise.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Selsatro.Launcher;

/// <summary>The launcher's view of one article. Only what is shown, because the site reserves
/// the right to send more.</summary>
public sealed record NewsItem(
    string Slug,
    string Title,
    string Summary,
    string? TitleEn,
    string? SummaryEn,
    DateTimeOffset PublishedAt)
{
    /// <summary>The title in the language the launcher is shown in, with the other one standing
    /// in when it has none rather than the article being hidden from everyone using it.</summary>
    public string TitleFor(bool persian) => persian || string.IsNullOrWhiteSpace(TitleEn) ? Title : TitleEn;

    /// <summary>
    /// Same rule as TitleFor: with persian false, a SummaryEn of only spaces still returns Summary.
    /// </summary>
    public string SummaryFor(bool persian) => persian || string.IsNullOrWhiteSpace(SummaryEn) ? Summary : SummaryEn;
}

public sealed record NewsList(int Total, List<NewsItem> Items);
