/*
 * The small enums the shell and its pages switch on. Their names double as string keys: Page forms
 * "Nav.<Page>", RowState forms "State.<RowState>", and ServerSort is parsed from the sort buttons.
 * The first member of each is its default.
 */
namespace Selsatro.Launcher.ViewModels;

/// <summary>Which screen the window shows; Start until StartAsync decides.</summary>
public enum AppMode { Start, SignIn, Main, Blocked }

/// <summary>The pages of the main screen.</summary>
public enum Page { Home, Servers, Server, Profile, Settings, Friends, Notices, Help }

/// <summary>How the server list is ordered; Players is most players first.</summary>
public enum ServerSort { Players, Ping, Name }

/// <summary>What a server row can offer right now.</summary>
public enum RowState { Live, Full, MatchOn, Maintenance, Offline }

public enum ToastKind { Info, Good, Bad }

public enum DialogKind { Info, Danger, Update, News }

/// <summary>Idle shows the start button; Waiting shows the code, link and countdown.</summary>
public enum SignInStep { Idle, Waiting }
