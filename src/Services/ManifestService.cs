/*
 * Downloads one JSON manifest per requested channel, all concurrently, and returns them in channel
 * order with each file's download address built from the manifest's base path and the file's path.
 */
using System.Net.Http;
using System.Text.Json;
using BrameRen.Models;
using BrameRen.Utils;

namespace BrameRen.Services;

public static class ManifestService
{
    private static readonly JsonSerializerOptions jsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };
    
    public static async Task<List<ChannelManifestV2>> GetManifests(params GameChannel[] channels)
    {
        var manifests = await Task.WhenAll(channels.Select(async channel =>
        {
            // The channel name is lowercased into the address.
            var manifestUrl = new Uri($"https://download.game-updates.example/manifest-{channel.ToString().ToLowerInvariant()}-v2.json");
            
            using var response =
                await Http.Client.GetAsync(manifestUrl, HttpCompletionOption.ResponseHeadersRead);
            // A non-success status throws here, and one failing channel faults the whole WhenAll.
            response.EnsureSuccessStatusCode();

            await using var remoteStream = await response.Content.ReadAsStreamAsync();
            var manifest = await JsonSerializer.DeserializeAsync<ChannelManifestV2>(remoteStream, jsonOptions)
                           ?? throw new ApplicationException("Failed to deserialize channel manifest");
            
            // The with expressions build new manifest and file values with a new Files list
            // instead of changing the deserialized ones.
            return manifest with
            {
                Files = manifest.Files.Select(f => f with
                {
                    Url = new Uri($"https://download.game-updates.example/{manifest.BasePath}/{f.Path}")
                }).ToList()
            };
        }));

        return manifests.ToList();
    }
}
