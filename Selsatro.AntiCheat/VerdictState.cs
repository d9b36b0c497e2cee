/*
 * Verdict states: still checking, clean, blocked, or ended in error.
 */
namespace Selsatro.AntiCheat;

public enum VerdictState { Checking, Clean, Blocked, Error, Untrusted }
