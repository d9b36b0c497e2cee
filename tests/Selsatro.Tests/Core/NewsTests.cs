/*
 * News: the site's articles read through NewsService, and NewsRules choosing what to announce,
 * what to remember as seen and how notes break into lines.
 */
using Selsatro.Launcher;

namespace Selsatro.Tests.Core;

public sealed class NewsTests
{
    /// <summary>
    /// Builds an item with fixed Persian title and summary and two null fields, published at the
    /// given UTC hour of one fixed day, so items differ only by slug and hour.
    /// </summary>
    private static NewsItem At(string slug, int hour) =>
        new(slug, "عنوان", "خلاصه", null, null, new DateTimeOffset(2025, 1, 2, hour, 0, 0, TimeSpan.Zero));

    [Fact]
    public async Task LatestAsync_reads_the_news_and_the_newest_is_announced_once()
    {
        // The reply gives a total of 9 but carries only two items: the first has English texts,
        // its English summary only a space, and the second has none.
        var site = new Http2().Set("/api/public/articles?kind=News&take=6", """
            {"total":9,"items":[
              {"slug":"old","title":"قدیم","summary":"خ","titleEn":"Old","summaryEn":" ","publishedAt":"2025-01-02T09:00:00Z"},
              {"slug":"new","title":"تازه","summary":"خ","publishedAt":"2025-01-02T10:00:00Z"}]}
            """);

        var r = await new NewsService(site.Client()).LatestAsync(default);

        Assert.True(r.Ok);
        var items = r.Value!.Items;
        // Passing false picks the English title, but the summary falls back to the Persian one
        // because the English summary is blank.
        Assert.Equal(("Old", "خ"), (items[0].TitleFor(false), items[0].SummaryFor(false)));
        Assert.Equal("قدیم", items[0].TitleFor(true));
        var newest = NewsRules.Newest(items);
        // With the last-seen time one hour before the newest item, only that item is announced.
        // With last-seen equal to it, nothing is.
        Assert.Equal("new", NewsRules.ToAnnounce(items, newest!.Value.AddHours(-1))?.Slug);
        Assert.Null(NewsRules.ToAnnounce(items, newest));
    }

    [Fact]
    public void Nothing_is_announced_on_a_first_run_or_from_an_empty_list()
    {
        // A null last-seen time marks a first run, so nothing is announced even though an item
        // exists.
        Assert.Null(NewsRules.ToAnnounce([At("a", 10)], null));
        Assert.Null(NewsRules.ToAnnounce([], DateTimeOffset.UnixEpoch));
        Assert.Null(NewsRules.Newest([]));
    }

    [Theory]
    [InlineData("- Fixed X\r\n\r\n* Added Y", 6, "Fixed X|Added Y")]
    [InlineData("• a\n--\n· b\n— c", 2, "a|b")]
    [InlineData("  ", 6, "")]
    public void Lines_drop_blank_lines_and_bullets_up_to_the_cap(string notes, int max, string lines)
    {
        // In case two, the "--" line is dropped and the cap of 2 cuts the third item. Splitting
        // with RemoveEmptyEntries turns the expected "" into an empty array.
        Assert.Equal(lines.Split('|', StringSplitOptions.RemoveEmptyEntries), NewsRules.Lines(notes, max));
    }
}
