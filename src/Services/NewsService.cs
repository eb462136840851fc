/*
 * Loads the news manifest and its item images for display from up to three sources: a manifest
 * file in the working directory, a copy cached in a per-application folder under the system temp
 * directory, and the server. Each manifest passes through WithImages, which fills each showable
 * item's bitmap from the image cache or else downloads it and caches it. GetManifest starts all
 * three reads at once, yields results in priority order, and replaces the cached manifest with the
 * server copy.
 */
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Avalonia.Media.Imaging;
using BrameRen.Models;
using BrameRen.Utils;

namespace BrameRen.Services;

public static class NewsService
{
    /// <summary>
    /// Ends in a slash so that relative manifest and image paths resolve beneath the news folder
    /// rather than replacing its last segment.
    /// </summary>
    private static readonly Uri BaseUrl = new("https://download.news-server.example/news/");
    /// <summary>
    /// Reading ignores key case; indentation only affects the cached copy written by
    /// WriteManifestCache.
    /// </summary>
    private static readonly JsonSerializerOptions jsonOptions = new()
    {
        WriteIndented             = true,
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// Returns null when the item has no image URL, the URL would resolve outside the cache folder,
    /// or no cached file exists, so the caller falls back to downloading.
    /// </summary>
    private static async Task<Bitmap?> GetCachedImage(NewsItem item, CancellationToken ct = default)
    {
        if (item.ImageUrl is null)
            return null;

        try
        {
            // The image URL string doubles as the relative file name, so "img/a.png" maps to
            // "<temp>/<app name>/img/a.png".
            var fileName = item.ImageUrl.ToString();
            var baseDir = Path.GetTempPath();
            var dir = Path.Combine(baseDir, AppDomain.CurrentDomain.FriendlyName);
            var filePath = GetPathInside(dir, fileName);
            if (filePath is null)
                return null;

            await using var fs = File.OpenRead(filePath);
            return new Bitmap(fs);
        }
        catch (Exception e) when (e is DirectoryNotFoundException or FileNotFoundException or JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Unlike the cached lookup, this throws on a missing URL or a non-success HTTP status, and
    /// those errors propagate out of WithImages.
    /// </summary>
    private static async Task<Bitmap> GetRemoteImage(NewsItem item, CancellationToken ct = default)
    {
        if (item.ImageUrl is null)
            throw new InvalidOperationException("Cannot download an image for a news item without an image URL.");

        var url = new Uri(BaseUrl, item.ImageUrl);
        using var response = await Http.Client.GetAsync(url, ct);
        response.EnsureSuccessStatusCode();
        await using var stream = await response.Content.ReadAsStreamAsync(ct);
        return new Bitmap(stream);
    }

    /// <summary>
    /// Skips silently when there is no URL or the file would land outside the cache folder.
    /// </summary>
    private static async Task WriteImageCache(NewsItem item, Bitmap bitmap)
    {
        if (item.ImageUrl is null)
            return;
        var fileName = item.ImageUrl.ToString();
        var baseDir = Path.GetTempPath();
        var dir = Path.Combine(baseDir, AppDomain.CurrentDomain.FriendlyName);
        var filePath = GetPathInside(dir, fileName);
        if (filePath is null)
            return;

        // The image URL may name a subfolder of the cache folder.
        Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
        // Written aside and then moved over, so an interrupted write leaves no truncated image.
        await using (var fs = File.Create(filePath + ".tmp"))
            bitmap.Save(fs);
        File.Move(filePath + ".tmp", filePath, true);
    }

    /// <summary>
    /// Resolves fileName under dir and returns the full path only if it stays inside dir, else
    /// null. For dir "/tmp/App", "img/a.png" gives "/tmp/App/img/a.png", while "../x.png" resolves
    /// to "/tmp/x.png" and is rejected; an absolute fileName replaces dir in Path.Combine and
    /// passes only if it already lies inside.
    /// </summary>
    private static string? GetPathInside(string dir, string fileName)
    {
        var fullDir = Path.GetFullPath(dir);
        // The trailing separator keeps a sibling such as "/tmp/AppOther" from passing the prefix
        // check for "/tmp/App".
        var root = Path.EndsInDirectorySeparator(fullDir) ? fullDir : fullDir + Path.DirectorySeparatorChar;
        var filePath = Path.GetFullPath(Path.Combine(fullDir, fileName));
        return filePath.StartsWith(root, StringComparison.Ordinal) ? filePath : null;
    }

    /// <summary>
    /// Items that cannot be shown or have no image URL come back unchanged with no download;
    /// otherwise a copy with Bitmap set is returned and the input record is left as is.
    /// </summary>
    private static async Task<NewsItem> WithImages(NewsItem item, CancellationToken ct = default)
    {
        if (!item.CanShow() || item.ImageUrl is null)
            return item;

        var image = await GetCachedImage(item, ct);
        if (image is null)
        {
            image = await GetRemoteImage(item, ct);
            await WriteImageCache(item, image);
        }

        return item with
        {
            Bitmap = image,
        };
    }

    private static async Task<NewsManifest> WithImages(NewsManifest manifest, CancellationToken ct = default)
    {
        // Images for all items load concurrently; Task.WhenAll keeps results in manifest order and
        // rethrows if any single item's load fails.
        var items = await Task.WhenAll(manifest.Items.Select(async i => await WithImages(i, ct)));
        return manifest with { Items = items.ToList() };
    }

    /// <summary>
    /// Reads a manifest from the process working directory; a missing file gives null, which
    /// GetManifest treats as no local override.
    /// </summary>
    private static async Task<NewsManifest?> ReadLocalManifest(CancellationToken ct = default)
    {
        try
        {
            var manifestPath = "manifest-news.json";

            await using var fs = File.OpenRead(manifestPath);
            var manifest = await JsonSerializer.DeserializeAsync<NewsManifest>(fs, jsonOptions, ct)
                           ?? throw new ApplicationException("Failed to deserialize news manifest");
            return await WithImages(manifest, ct);
        }
        catch (Exception e) when (e is DirectoryNotFoundException or FileNotFoundException)
        {
            return null;
        }
    }

    private static async Task<NewsManifest?> ReadCachedManifest(CancellationToken ct = default)
    {
        try
        {
            var baseDir = Path.GetTempPath();
            var dir = Path.Combine(baseDir, AppDomain.CurrentDomain.FriendlyName);
            var manifestPath = Path.Combine(dir, "manifest-news.json");

            await using var fs = File.OpenRead(manifestPath);
            var manifest = await JsonSerializer.DeserializeAsync<NewsManifest>(fs, jsonOptions, ct)
                           ?? throw new ApplicationException("Failed to deserialize news manifest");
            return await WithImages(manifest, ct);
        }
        catch (Exception e) when (e is DirectoryNotFoundException or FileNotFoundException)
        {
            return null;
        }
    }

    /// <summary>
    /// Creates the cache folder first, since on a first run nothing else may have created it.
    /// </summary>
    private static async Task WriteManifestCache(NewsManifest manifest, CancellationToken ct = default)
    {
        var baseDir = Path.GetTempPath();
        var dir = Path.Combine(baseDir, AppDomain.CurrentDomain.FriendlyName);
        var manifestPath = Path.Combine(dir, "manifest-news.json");

        Directory.CreateDirectory(dir);

        // Written aside and then moved over, so an interrupted write leaves the old cache whole.
        await using (var fs = File.Create(manifestPath + ".tmp"))
            await JsonSerializer.SerializeAsync(fs, manifest, jsonOptions, ct);
        File.Move(manifestPath + ".tmp", manifestPath, true);
    }


    private static async Task<NewsManifest> GetRemoteManifest(CancellationToken ct = default)
    {
        var url = new Uri(BaseUrl, "manifest-news.json");
        // ResponseHeadersRead lets the body be deserialized as it streams instead of being
        // buffered whole first.
        using var response = await Http.Client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();

        await using var remoteStream = await response.Content.ReadAsStreamAsync(ct);
        var manifest = await JsonSerializer.DeserializeAsync<NewsManifest>(remoteStream, jsonOptions, ct)
                       ?? throw new ApplicationException("Failed to deserialize news manifest");
        return await WithImages(manifest, ct);
    }

    /// <summary>
    ///     Asynchronously enumerates the manifest data. If a local manifest exists, only it is yielded; otherwise the cached
    ///     remote and then the remote data are yielded. The remote data will only be yielded if it differs from the cached remote.
    /// </summary>
    /// <param name="ct">The cancellation token for the asynchronous enumeration.</param>
    /// <returns>The async manifest data enumerator.</returns>
    /// <remarks>
    ///     Caution: Repeatedly calling <see cref="IAsyncEnumerator{T}.MoveNextAsync"/> while the previous task has not completed results in undefined behaviour.
    /// </remarks>
    public static async IAsyncEnumerable<NewsManifest> GetManifest([EnumeratorCancellation] CancellationToken ct = default)
    {
        // All three tasks start before anything is awaited, so the server request runs while the
        // local and cached files are read. When a local manifest is found, the other two are
        // neither awaited nor yielded.
        var localTask = ReadLocalManifest(ct);
        var cachedRemoteTask = ReadCachedManifest(ct);
        var remoteTask = GetRemoteManifest(ct);

        var local = await localTask;
        if (local is not null)
        {
            yield return local;
            yield break;
        }
        // The cached copy is yielded before waiting on the server so a caller can show something
        // quickly.
        var cachedRemote = await cachedRemoteTask;
        if (cachedRemote is not null)
        {
            yield return cachedRemote;
        }

        var remote = await remoteTask;
        // Caching happens before the comparison, so the next call's cached copy is this server
        // copy whether or not it is yielded now.
        await WriteManifestCache(remote, ct);
        // The server copy is shown again only when its items differ. Items are compared one by
        // one without their bitmaps, since the list and each loaded image compare by reference.
        if (cachedRemote is null || !remote.Items.Select(i => i with { Bitmap = null })
                .SequenceEqual(cachedRemote.Items.Select(i => i with { Bitmap = null })))
            yield return remote;
    }
}
