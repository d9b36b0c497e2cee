/*
 * What the checker answers when the launcher asks for its status.
 */
namespace Selsatro.AntiCheat;

public sealed record StatusMessage(string Version, IReadOnlyList<Finding> Findings, string? Hwid, DateTimeOffset At);
