namespace Selsatro.Launcher;

/// <summary>The launcher's colour scheme, as the settings screen shows it.</summary>
public enum ThemeChoice { Dark, Light, System }
