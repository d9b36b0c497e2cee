using System.Net;

namespace Selsatro.Launcher.Api;

/// <summary>
/// The outcome of one API call.
/// </summary>
public sealed record ApiResult<T>(T? Value, HttpStatusCode Status, string? Error)
{
    /// <summary>A 2xx with a decoded body.</summary>
    public bool Ok => Value is not null && (int)Status is >= 200 and < 300;

    /// <summary>Nothing answered: no network, or the call timed out.</summary>
    public bool Offline => Status == 0;
}
