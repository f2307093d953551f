/*
 * Tests AppUpdater against an in-memory HttpMessageHandler that serves a release feed and a random
 * package. Each case builds a fresh updater over new temp directories through a Velopack test
 * locator pinned at 1.0.0, checks for the 1.1.0 offer, then downloads. The cases cover a full
 * download, resuming from a partial file in the cache using an HTTP Range request, and rejection
 * on a SHA-256 mismatch. Version display and mandatory-note parsing are checked separately.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using Velopack.Locators;

namespace WelneZo.Tests;

public sealed class UpdateTests
{
    /// <summary>Plays the update host: the stable feed lists a 1.1.0 full package, served with Range.</summary>
    private sealed class UpdateHost(byte[] package, string sha256) : HttpMessageHandler
    {
        /// <summary>
        /// Records the Range header of each package request; feed requests return earlier and are
        /// not recorded.
        /// </summary>
        public List<RangeHeaderValue?> Ranges { get; } = [];
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            var path = request.RequestUri!.AbsolutePath;
            if (path.EndsWith("/releases.stable.json"))
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(JsonSerializer.Serialize(new { Assets = new[] { new
                {
                    // The [mandatory] tag in the notes is what makes the offer mandatory.
                    PackageId = "WelneZo", Version = "1.1.0", Type = "Full", FileName = "WelneZo-1.1.0-full.nupkg",
                    SHA1 = Convert.ToHexString(SHA1.HashData(package)), SHA256 = sha256, Size = package.Length,
                    NotesMarkdown = "# 1.1.0\n\n[mandatory] 修复录音问题。"
                } } })) });
            Ranges.Add(request.Headers.Range);
            // With no Range the whole package is sent with 200 OK. A Range starting at 100,000
            // sends the bytes from that offset with 206.
            var from = (int)(request.Headers.Range?.Ranges.First().From ?? 0);
            return Task.FromResult(new HttpResponseMessage(from > 0 ? HttpStatusCode.PartialContent : HttpStatusCode.OK) { Content = new ByteArrayContent(package[from..]) });
        }
    }

    private static (AppUpdater Updater, string Packages, string Cache) Updater(UpdateHost host)
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        var packages = Directory.CreateDirectory(Path.Combine(root, "packages")).FullName;
        var cache = Path.Combine(root, "cache");
        var locator = new TestVelopackLocator("WelneZo", "1.0.0", packages, null);
        // Each call gets its own temp root, so the packages and cache directories never carry
        // state between cases.
        return (new AppUpdater("https://updates.test/stable/", "stable", UpdateConfig.UserAgent("1.0.0"), cache, _ => { }, locator, host), packages, cache);
    }

    [Fact]
    public async Task UpdateJob()
    {
        var package = RandomNumberGenerator.GetBytes(300_000);
        var sha256 = Convert.ToHexString(SHA256.HashData(package));
        var (updater, packages, cache) = Updater(new UpdateHost(package, sha256));
        var offer = await updater.CheckAsync();
        Assert.NotNull(offer);
        Assert.Equal(("1.1.0", 300_000L, true), (offer.Version, offer.Bytes, offer.Mandatory));
        await updater.DownloadAsync(offer, null);
        Assert.Equal(package, File.ReadAllBytes(Path.Combine(packages, "WelneZo-1.1.0-full.nupkg")));

        // A partial already in the cache is resumed.
        var host = new UpdateHost(package, sha256);
        (updater, packages, cache) = Updater(host);
        offer = await updater.CheckAsync();
        Directory.CreateDirectory(cache);
        File.WriteAllBytes(Path.Combine(cache, "WelneZo-1.1.0-full.nupkg"), package[..100_000]);
        await updater.DownloadAsync(offer!, null);
        // Exactly one package request was made, and it asked from byte 100,000, the length of the
        // cached partial.
        Assert.Equal(100_000, host.Ranges.Single()!.Ranges.Single().From);
        Assert.Equal(package, File.ReadAllBytes(Path.Combine(packages, "WelneZo-1.1.0-full.nupkg")));

        // Bytes that do not match their SHA-256 are rejected and the cache is cleared.
        (updater, packages, cache) = Updater(new UpdateHost(package, new string('0', 64)));
        offer = await updater.CheckAsync();
        await Assert.ThrowsAsync<UpdateVerificationException>(() => updater.DownloadAsync(offer!, null));
        // The failed download leaves no file behind in the cache.
        Assert.Empty(Directory.EnumerateFiles(cache));
    }

    [Fact]
    public void VersionsAndMandatoryNotes()
    {
        // The prerelease suffix is dropped for display.
        Assert.Equal("0.2.17", UpdateConfig.DisplayVersion("0.2.17-beta"));
        Assert.Equal("0.2.18", UpdateConfig.DisplayVersion("0.2.18"));
        // The mandatory tag is matched in any letter case, anywhere in the notes, and null notes
        // count as not mandatory.
        Assert.True(UpdateConfig.IsMandatory("- 修复\n[Mandatory]"));
        Assert.False(UpdateConfig.IsMandatory("- 修复：更新说明"));
        Assert.False(UpdateConfig.IsMandatory(null));
    }
}
