using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace Selsatro.Launcher.Api;

/// <summary>
/// A response body to ignore.
/// </summary>
public sealed class Empty
{
    /// <summary>The one instance, so callers compare nothing.</summary>
    public static readonly Empty Value = new();
}
