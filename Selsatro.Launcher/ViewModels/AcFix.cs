/*
 * A required fix: its title, how to apply it, and whether it blocks.
 */
namespace Selsatro.Launcher.ViewModels;

public sealed record AcFix(string Title, string How, bool Blocking);
