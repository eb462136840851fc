/*
 * Reads and writes a few language, display and scale settings in the game's JSON config under the
 * user's Documents folder. Read maps JSON keys to a GameConfig and returns defaults when the file
 * or its folder is missing. Write rereads the file, overwrites only those keys and saves, so every
 * other key keeps its value.
 */
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using BrameRen.Models;

namespace BrameRen.Services;

public static class GameConfigService
{
    /// <summary>
    /// For ToJsonString the indentation and relaxed encoder shape the output: non-ASCII and
    /// HTML-sensitive characters are written unescaped.
    /// </summary>
    private static readonly JsonSerializerOptions jsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };
    /// <summary>
    /// Writes UTF-8 without a byte order mark.
    /// </summary>
    private static readonly UTF8Encoding utf8Encoding = new(false);
    private static readonly string configPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "BattleForge", "config.json");
    
    /// <exception cref="ApplicationException">Thrown when failed to deserialize game config.</exception>
    public static async Task<GameConfig> Read()
    {
        try
        {
            // The application and gui sections and the maxshader, screen size and fullscreen keys
            // must exist; only language and ui_scale fall back to defaults, and a missing key
            // elsewhere throws.
            var obj = JsonNode.Parse(await File.ReadAllTextAsync(configPath, utf8Encoding)) ?? throw new ApplicationException("Failed to deserialize game config");
            
            // Fallback to en_US if parsing fails
            if (!Enum.TryParse<GameLanguage>(obj["application"]!["language"]?.ToString(), out var language))
                language = GameLanguage.en_US;

            // Fallback to 1 if parsing fails
            if (!double.TryParse(obj["gui"]!["ui_scale"]?.ToString(), System.Globalization.CultureInfo.InvariantCulture, out var uiScale))
                uiScale = 1;
        
            // DirectX is stored as int
            var directX = (GameDirectX)Convert.ToInt32(obj["application"]!["maxshader"]!.ToString());

            // Numbers are read through their JSON text, e.g. 1920 becomes "1920" and then 1920.
            var resolutionWidth = Convert.ToInt32(obj["application"]!["screenwidth"]!.ToString());
            var resolutionHeight = Convert.ToInt32(obj["application"]!["screenheight"]!.ToString());

            // Expects JSON true or false, whose text Convert.ToBoolean parses.
            var fullscreen = Convert.ToBoolean(obj["application"]!["fullscreen"]!.ToString());

            return new GameConfig(language, directX, (resolutionWidth, resolutionHeight), uiScale, fullscreen);
        }
        catch (Exception ex) when (ex is DirectoryNotFoundException or FileNotFoundException)
        {
            // Game never been launched
            // Return default config
            return new GameConfig(
                GameLanguage.en_US,
                GameDirectX.DirectX11,
                (1440, 900),
                1,
                false);
        }
    }
    
    /// <exception cref="ApplicationException">Thrown when failed to deserialize game config.</exception>
    public static async Task Write(GameConfig newConfig)
    {
        // Only a missing file or folder becomes the ApplicationException below; other errors pass
        // through.
        try
        {
            // JSON must be parsed back to object here to preserve any values changed after assigning values
            var obj = JsonNode.Parse(await File.ReadAllTextAsync(configPath, utf8Encoding)) ?? throw new ApplicationException("Failed to deserialize game config");
            // Written as the enum name, the same text Read parses back.
            obj["application"]!["language"] = newConfig.Language.ToString();
        
            // DirectX is stored as int
            obj["application"]!["maxshader"] = (int)newConfig.DirectX;

            obj["application"]!["screenwidth"] = newConfig.Resolution.Width;
            obj["application"]!["screenheight"] = newConfig.Resolution.Height;

            obj["application"]!["fullscreen"] = newConfig.Fullscreen;
        
            obj["gui"]!["ui_scale"] = newConfig.UiScale;
        
            var json = obj.ToJsonString(jsonOptions);
        
            await File.WriteAllTextAsync(configPath, json, utf8Encoding);
        }
        catch (Exception ex) when (ex is DirectoryNotFoundException or FileNotFoundException)
        {
            throw new ApplicationException("Game must be launched at least once before changing configurations");
        }
    }
}
