/*
 * Flags injected mouse or keyboard input, but only while the game has focus and only once a count
 * reaches its fixed threshold.
 */
namespace Selsatro.AntiCheat.Layer2;

/// <summary>
/// Input injected while the game is in front is software input: no hardware touched it.
/// One injected event means nothing — trackpads and pens produce them too; the signal is
/// volume, enough injected mouse or key events while the game has the focus.
/// </summary>
public static class SyntheticInputRules
{
    public const int MouseThreshold = 10;

    public const int KeyThreshold = 12;

    /// <summary>
    /// Either count alone is enough: 10 mouse events with 0 keys is flagged, while 9 and 11 is not,
    /// and nothing is flagged while the game is not in front.
    /// </summary>
    public static bool Suspicious(int injectedMouse, int injectedKeys, bool gameInFront)
        => gameInFront && (injectedMouse >= MouseThreshold || injectedKeys >= KeyThreshold);
}
