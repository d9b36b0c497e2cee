namespace Selsatro.Launcher.Game;

/// <summary>Where a queued join stands.</summary>
public enum QueueState { Waiting, Connecting, Connected, GaveUp, Cancelled, Unreachable }
