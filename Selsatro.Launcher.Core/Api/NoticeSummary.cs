namespace Selsatro.Launcher.Api;

/// <summary>The unread count alone.</summary>
public sealed record NoticeSummary(int Unread);
