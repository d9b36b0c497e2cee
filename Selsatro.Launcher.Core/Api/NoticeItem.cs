namespace Selsatro.Launcher.Api;

/// <summary>A notice as the web sends it. <c>kind</c> decides how the UI words
/// it; <c>data</c> fills the slots; <c>link</c> is where it leads.</summary>
public sealed record NoticeItem(
    Guid Id,
    string Kind,
    Dictionary<string, string> Data,
    string? Link,
    DateTimeOffset CreatedAt,
    bool Read);
