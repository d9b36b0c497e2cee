/*
 * The signed cheat-name list: fetched from the site, checked against the key, saved only when
 * newer (SignatureFeedService), and checked again whenever it is read back (SignatureStore).
 */
using System.Text;
using Selsatro.Launcher;

namespace Selsatro.Tests.Core;

/// <summary>
/// Runs in the AppPaths collection, so it does not run alongside other tests that save files under
/// those paths.
/// </summary>
[Collection("AppPaths")]
public sealed class SignatureFeedTests : TempRoot
{
    /// <summary>
    /// Each test gets its own key pair, and only the public part in Pem is handed to the service
    /// and the store.
    /// </summary>
    private readonly System.Security.Cryptography.ECDsa key = Http2.NewKey();
    private readonly Http2 site = new();
    private string Pem => key.ExportSubjectPublicKeyInfoPem();

    /// <summary>
    /// Each version yields different bytes, since the number appears in the version, name and
    /// phrase.
    /// </summary>
    private static byte[] List(int version) => Encoding.UTF8.GetBytes(
        $$"""{"version":{{version}},"names":[{"name":"Tool{{version}}","phrases":["cheat tool {{version}}"]}]}""");

    /// <summary>
    /// Serving again replaces both files under the stable path.
    /// </summary>
    private void Serve(byte[] json, string signature) =>
        site.Set("/launcher/stable/signatures.json", json).Set("/launcher/stable/signatures.sig", signature);

    [Fact]
    public async Task RefreshAsync_keeps_a_signed_list_only_when_it_is_newer()
    {
        var feed = new SignatureFeedService(site.Client(), Pem);

        Serve(List(1), Http2.Sign(key, List(1)));
        Assert.True(await feed.RefreshAsync());
        Assert.Equal("Tool1", Assert.Single(SignatureStore.Load(Pem)!).Name);

        // The same version again gives false and leaves version 1 saved.
        Assert.False(await feed.RefreshAsync());   // the same version again
        Serve(List(2), Http2.Sign(Http2.NewKey(), List(2)));
        // The newer list signed by a fresh key is rejected, and version 1 stays.
        Assert.False(await feed.RefreshAsync());   // signed by another key
        Assert.Equal(1, SignatureStore.SavedVersion(Pem));

        Serve(List(2), Http2.Sign(key, List(2)));
        Assert.True(await feed.RefreshAsync());
        Assert.Equal(2, SignatureStore.SavedVersion(Pem));
    }

    [Fact]
    public void A_saved_list_changed_on_disk_is_not_loaded()
    {
        // Saving writes the list and its signature, and SavedVersion checks them against Pem.
        SignatureStore.Save(List(3), Http2.Sign(key, List(3)));
        Assert.Equal(3, SignatureStore.SavedVersion(Pem));

        // Only the list is replaced, so the saved signature no longer matches. Load gives null and
        // SavedVersion falls to 0.
        File.WriteAllBytes(Path.Combine(SignatureStore.Folder, SignatureStore.FileName), List(4));

        Assert.Null(SignatureStore.Load(Pem));
        Assert.Equal(0, SignatureStore.SavedVersion(Pem));
    }
}
