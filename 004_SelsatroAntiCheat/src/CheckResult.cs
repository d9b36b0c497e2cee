/*
 * Three-way outcome of a check: pass, fail or unknown.
 */
namespace Selsatro.AntiCheat;

public enum CheckResult
{
    Pass,
    Fail,
    Unknown,
}
