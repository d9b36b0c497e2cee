/*
 * Avatars: only the site's own avatar addresses are fetched, real images are kept on disk per
 * version, and a failed or non-image download falls back to the newest copy kept.
 */
using System.Net;
using Selsatro.Launcher;

namespace Selsatro.Tests.Core;

/// <summary>
/// TempRoot points AppPaths at a temp folder, so this class shares the collection's one-at-a-time
/// rule.
/// </summary>
[Collection("AppPaths")]
public sealed class AvatarCacheTests : TempRoot
{
    /// <summary>
    /// A short buffer the test expects the cache to take as an image, as it does the Gif bytes,
    /// while the HTML text below is refused.
    /// </summary>
    private static readonly byte[] Png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1];
    private static readonly byte[] Gif = "GIF89a...."u8.ToArray();
    private readonly Http2 site = new();

    [Fact]
    public async Task GetAsync_keeps_the_photo_reuses_it_and_falls_back_to_the_newest_kept()
    {
        var cache = new AvatarCache(site.Client());
        site.Set("/api/public/avatars/12345?v=a", Png);

        Assert.Equal(Png, await cache.GetAsync("/api/public/avatars/12345?v=a", default));
        // The repeat request is served from the cache: the site was asked only once.
        Assert.Equal(Png, await cache.GetAsync("/api/public/avatars/12345?v=a", default));
        Assert.Single(site.Asked);

        // A non-image body and a 502 both fall back to the newest copy kept, the v=a image.
        site.Set("/api/public/avatars/12345?v=b", "<html>not an image</html>");
        Assert.Equal(Png, await cache.GetAsync("/api/public/avatars/12345?v=b", default));
        site.Set("/api/public/avatars/12345?v=b", "", HttpStatusCode.BadGateway);
        Assert.Equal(Png, await cache.GetAsync("/api/public/avatars/12345?v=b", default));

        site.Set("/api/public/avatars/12345?v=b", Gif);
        Assert.Equal(Gif, await cache.GetAsync("/api/public/avatars/12345?v=b", default));
        // Only one file remains, named from id and version, so the v=a copy did not survive beside
        // v=b.
        Assert.Equal(["12345-b.img"], Directory.GetFiles(cache.Folder).Select(Path.GetFileName));
    }

    /// <summary>
    /// A null, another host, a four-digit id, a version holding path characters and an extra query
    /// parameter are each refused without any request.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("https://elsewhere.example/api/public/avatars/12345")]
    [InlineData("/api/public/avatars/1234")]
    [InlineData("/api/public/avatars/12345?v=../x")]
    [InlineData("/api/public/avatars/12345?v=a&w=1")]
    public async Task GetAsync_asks_nothing_for_other_addresses(string? address)
    {
        Assert.Null(await new AvatarCache(site.Client()).GetAsync(address, default));
        Assert.Empty(site.Asked);
    }
}
