namespace Selsatro.Launcher.Api;

/// <summary>The account's notices, with how many are unread.</summary>
public sealed record NoticeList(int Unread, IReadOnlyList<NoticeItem> Items);
