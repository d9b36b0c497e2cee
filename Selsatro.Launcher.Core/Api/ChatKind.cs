namespace Selsatro.Launcher.Api;

/// <summary>How a chat message is drawn. Old records carry no kind and read
/// as plain text.</summary>
public enum ChatKind { Text, Invite }
