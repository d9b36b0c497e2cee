namespace Selsatro.Launcher;

/// <summary>One check on the readiness screen. <c>Skipped</c> is its own grade,
/// not a <c>Pass</c> — a test that never ran is not a test that passed.</summary>
public enum CheckGrade { Running, Pass, Warn, Fail, Skipped }
