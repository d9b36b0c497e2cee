/*
 * Lists the outcomes a sign-in attempt reports, success and each failure.
 */
namespace Selsatro.Launcher.Api;

/// <summary>How a sign-in attempt ended.</summary>
public enum SignInResult
{
    SignedIn,
    Expired,
    Denied,
    Cancelled,
    Offline,
    Failed,
}
