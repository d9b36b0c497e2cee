/*
 * A stand-in site for the core's tests: each path (query included) answers with the bytes or the
 * status it was given, anything else is a 404, and every path asked is kept in order.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Selsatro.Launcher.Api;

namespace Selsatro.Tests.Core;

public sealed class Http2 : HttpMessageHandler
{
    private readonly Dictionary<string, (HttpStatusCode Code, byte[] Body)> routes = new();

    public List<string> Asked { get; } = new();

    public Http2 Set(string path, byte[] body, HttpStatusCode code = HttpStatusCode.OK)
    {
        routes[path] = (code, body);
        return this;
    }

    public Http2 Set(string path, string text, HttpStatusCode code = HttpStatusCode.OK) =>
        Set(path, Encoding.UTF8.GetBytes(text), code);

    /// <summary>An API client of the core whose calls this site answers.</summary>
    public ApiClient Client() => new(new Uri("http://127.0.0.1:9/"), "test", this);

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var path = request.RequestUri!.PathAndQuery;
        Asked.Add(path);
        var (code, body) = routes.TryGetValue(path, out var r) ? r : (HttpStatusCode.NotFound, []);
        return Task.FromResult(new HttpResponseMessage(code) { Content = new ByteArrayContent(body) });
    }

    /// <summary>A fresh P-256 key pair, made by the test.</summary>
    public static ECDsa NewKey() => ECDsa.Create(ECCurve.NamedCurves.nistP256);

    /// <summary>The site's signature file: base64 of an ECDSA/SHA-256 signature, P1363 unless told.</summary>
    public static string Sign(ECDsa key, byte[] data,
        DSASignatureFormat format = DSASignatureFormat.IeeeP1363FixedFieldConcatenation) =>
        Convert.ToBase64String(key.SignData(data, HashAlgorithmName.SHA256, format));
}

/// <summary>Points AppPaths at a fresh temp folder for one test and deletes it after.</summary>
public abstract class TempRoot : IDisposable
{
    protected readonly string Root = Directory.CreateTempSubdirectory("selsatro-core-").FullName;

    protected TempRoot() => Selsatro.Launcher.AppPaths.UseRoot(Root);

    public void Dispose() => Directory.Delete(Root, true);
}
