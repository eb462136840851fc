// Stand-in for the game-file server and the news server: see Program.cs.
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace UpdateServer;

public static partial class StubServer
{
    public static HttpListener Start(string dataFolder, int port)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var root = Path.GetFullPath(dataFolder);
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                _ = Task.Run(() => Serve(root, context));
            }
        });
        return listener;
    }

    [GeneratedRegex("^/manifest-([a-z]+)-v2.json$")]
    private static partial Regex ManifestPath();

    private static async Task Serve(string root, HttpListenerContext context)
    {
        var response = context.Response;
        try
        {
            var path = Uri.UnescapeDataString(context.Request.Url!.AbsolutePath);
            var manifest = ManifestPath().Match(path);
            var file = Path.GetFullPath(Path.Combine(root, path.TrimStart('/')));
            byte[] body;
            if (manifest.Success && Directory.Exists(Path.Combine(root, manifest.Groups[1].Value)))
                body = BuildManifest(root, manifest.Groups[1].Value);
            // Only files inside a channel's or the news folder, not the data folder's own files.
            else if (file.StartsWith(root + Path.DirectorySeparatorChar) && Path.GetDirectoryName(file) != root && File.Exists(file))
                body = await File.ReadAllBytesAsync(file);
            else
            {
                response.StatusCode = 404;
                return;
            }
            response.ContentLength64 = body.Length;
            await response.OutputStream.WriteAsync(body);
        }
        finally
        {
            response.Close();
        }
    }

    // Built on every request, so a file changed or added in the data folder is offered as an update.
    private static byte[] BuildManifest(string root, string channel)
    {
        var folder = Path.Combine(root, channel);
        var files = Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Order().ToList();
        var parametersFile = Path.Combine(root, "startup-parameters.txt");
        return JsonSerializer.SerializeToUtf8Bytes(new
        {
            LastModified = files.Select(File.GetLastWriteTimeUtc).DefaultIfEmpty().Max(),
            StartupParameters = File.Exists(parametersFile) ? File.ReadAllText(parametersFile).Trim() : "",
            BasePath = channel,
            Files = files.Select(f => new
            {
                Path = Path.GetRelativePath(folder, f).Replace(Path.DirectorySeparatorChar, '/'),
                Hash = Convert.ToHexStringLower(MD5.HashData(File.ReadAllBytes(f))),
                UncompressedSize = new FileInfo(f).Length,
                CompressedSize = (long?)null,
            }),
        });
    }
}
