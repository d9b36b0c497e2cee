namespace Selsatro.Launcher.Api;

/// <summary>The word a request answers with.</summary>
public sealed record RequestResult(string Result);
