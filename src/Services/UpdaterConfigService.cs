/*
 * Keeps the updater settings as a JSON file in a subfolder of the user's Documents folder. Read
 * loads it and, when the file or its folder is missing or the JSON is malformed, saves and returns
 * a default configuration; Write serializes the settings and creates the folder if needed.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using BrameRen.Models;

namespace BrameRen.Services;

public static class UpdaterConfigService
{
    private static readonly string configPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        "BattleForge",
        "updater-config.json");

    /// <summary>
    /// Keys are camelCase, null properties are omitted when writing, enums are stored as names, and
    /// reading ignores key case.
    /// </summary>
    private static readonly JsonSerializerOptions jsonOptions = new()
    {
        WriteIndented               = true,
        PropertyNamingPolicy        = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition      = JsonIgnoreCondition.WhenWritingNull,
        PropertyNameCaseInsensitive = true,
        Converters                  = { new JsonStringEnumConverter() },
    };

    public static async Task<UpdaterConfig> Read()
    {
        try
        {
            var configString = await File.ReadAllTextAsync(configPath, Encoding.UTF8);
            var config = JsonSerializer.Deserialize<UpdaterConfig>(configString, jsonOptions)
                         ?? throw new ApplicationException("Failed to deserialize updater config");
            return config;
        }
        catch (Exception e) when (e is DirectoryNotFoundException or FileNotFoundException or JsonException)
        {
            // The default uses the Live channel, an empty string, null and an empty collection,
            // and is saved so the file exists on the next read.
            var config = new UpdaterConfig(GameChannel.Live, string.Empty, null, []);
            await Write(config);
            return config;
        }
    }

    public static async Task Write(UpdaterConfig config)
    {
        var configString = JsonSerializer.Serialize(config, jsonOptions);
        Directory.CreateDirectory(Path.GetDirectoryName(configPath)!);
        await File.WriteAllTextAsync(configPath, configString, Encoding.UTF8);
    }
}
