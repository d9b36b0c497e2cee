namespace Selsatro.Launcher;

/// <summary>Where the launcher's own update stands.</summary>
public enum UpdateState { None, Checking, Downloading, Ready, Failed }
