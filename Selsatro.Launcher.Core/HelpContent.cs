/*
 * Builds the help tab's topics and pairs by asking a text lookup for numbered keys until one is
 * missing, and narrows them to a search query. Build's output feeds Filter, which keeps each
 * section's id and title and only thins its entries.
 */
namespace Selsatro.Launcher;

/// <summary>One question-and-answer pair, already shaped for display in the
/// help tab. "Id" is the pair's number ("03.01").</summary>
public sealed record HelpEntry(string Id, string Question, string Answer);

public sealed record HelpSection(string Id, string Title, IReadOnlyList<HelpEntry> Entries);

public static class HelpContent
{
    /// <summary>
    /// Shapes the help tab's contents out of the file's own keys: the FAQ is
    /// pairs numbered Help.01.01 ... Help.NN.MM with an "<c>.Title</c>" for each
    /// topic, and a pair without its own wording points at its alias through the
    /// key's ".QRef"/".ARef" twin.
    /// </summary>
    public static IReadOnlyList<HelpSection> Build(Func<string, string?> text)
    {
        var sections = new List<HelpSection>();
        for (var topic = 1; ; topic++)
        {
            // Topics must be numbered without gaps from 01: the first missing title ends the whole
            // help, so topics after a gap never show. Numbers format as two digits, topic 1
            // becoming "01".
            var title = text($"Help.{topic:00}.Title");
            if (title is null) break;

            var entries = new List<HelpEntry>();
            for (var pair = 1; ; pair++)
            {
                var key = $"Help.{topic:00}.{pair:00}";
                var q = Resolve(text, key + ".Q", key + ".QRef");
                var a = Resolve(text, key + ".A", key + ".ARef");
                // A pair missing its question or its answer, even through its reference, ends the
                // topic; a title with no pairs still yields an empty section.
                if (q is null || a is null) break;
                entries.Add(new HelpEntry($"{topic:00}.{pair:00}", q, a));
            }
            sections.Add(new HelpSection($"{topic:00}", title, entries));
        }
        return sections;
    }

    /// <summary>The key's own wording, else the wording of the key its twin
    /// points at.</summary>
    private static string? Resolve(Func<string, string?> text, string key, string refKey)
        => text(key) ?? (text(refKey) is { } target ? text(target) : null);

    /// <summary>
    /// What the search box shows: the pairs that mention every word typed,
    /// a word in the topic's title counting for every pair under it. An empty
    /// query comes back untouched, and a topic left with nothing is dropped
    /// with its heading.
    /// </summary>
    public static IReadOnlyList<HelpSection> Filter(IReadOnlyList<HelpSection> sections, string query)
    {
        // A null query counts as empty. A half-space in the query splits words too, so each half
        // must match on its own; whitespace alone leaves no words, and the same list comes back.
        var words = (query ?? "").Split([' ', '\t', '\u200C'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (words.Length == 0) return sections;

        var shown = new List<HelpSection>();
        foreach (var section in sections)
        {
            // Every word must be found, but each may be found in a different place: one in the
            // title, another in the answer.
            var pairs = section.Entries
                .Where(e => words.All(w => Contains(e.Question, w) || Contains(e.Answer, w) || Contains(section.Title, w)))
                .ToList();
            if (pairs.Count > 0) shown.Add(section with { Entries = pairs });
        }
        return shown;
    }

    /// <summary>Persian text is full of zero-width binding marks
    /// (<c>\u200C</c>) behind its half-spaces, so a plain match on "ثبت نام"
    /// would miss a pair that writes it with half a space: the marks are taken
    /// out of the text before one of the comparisons.</summary>
    private static bool Contains(string haystack, string word)
        => haystack.Replace("\u200C", "").Contains(word, StringComparison.OrdinalIgnoreCase)
           || haystack.Contains(word, StringComparison.OrdinalIgnoreCase);
}
