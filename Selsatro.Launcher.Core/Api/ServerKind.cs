namespace Selsatro.Launcher.Api;

/// <summary>What kind of game a server runs.</summary>
public enum ServerKind { Public, Mix, Awp, Fun, Duel }
