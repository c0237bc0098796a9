/*
 * Keeps the application's settings and scenes in one JSON file under the user's roaming
 * application-data folder. LoadConfig reads and returns that file. When the file is missing, or
 * its content deserializes to null, LoadConfig builds the default configuration, writes it through
 * SaveConfig and returns it, so the next load finds a file. Reading and writing share one path and
 * the same indented serializer options.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using OneClickWork.Models;

namespace OneClickWork.Services;

public class ConfigService
{
    /// <summary>
    /// One id serves as the seeded scene's Id and as both the default and last-selected scene
    /// settings, so all three point at the same scene.
    /// </summary>
    private const string DefaultSceneId = "dev-work";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    public string GetConfigFilePath()
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        return Path.Combine(appData, "OneClickWork", "config.json");
    }

    public AppConfig CreateDefaultConfig()
    {
        // A single round-trip "O" timestamp is used for both CreatedAt and UpdatedAt, so a fresh
        // scene's two times are equal.
        var now = DateTime.Now.ToString("O");

        return new AppConfig
        {
            Settings = new AppSettings
            {
                AutoStartApp = false,
                RemindStartScene = true,
                ContinueWhenFailed = true,
                DefaultSceneId = DefaultSceneId,
                LastSelectedSceneId = DefaultSceneId
            },
            Scenes =
            [
                new LaunchScene
                {
                    Id = DefaultSceneId,
                    Name = "开发工作",
                    Description = string.Empty,
                    Items = [],
                    CreatedAt = now,
                    UpdatedAt = now
                }
            ]
        };
    }

    public AppConfig LoadConfig()
    {
        var configPath = GetConfigFilePath();

        if (!File.Exists(configPath))
        {
            var defaultConfig = CreateDefaultConfig();
            SaveConfig(defaultConfig);
            return defaultConfig;
        }

        var json = File.ReadAllText(configPath, Encoding.UTF8);
        // Malformed JSON makes Deserialize throw, and nothing here catches it; only a document
        // that deserializes to null falls through to the default below.
        var config = JsonSerializer.Deserialize<AppConfig>(json, JsonOptions);

        if (config is not null)
        {
            return config;
        }

        var fallbackConfig = CreateDefaultConfig();
        SaveConfig(fallbackConfig);
        return fallbackConfig;
    }

    public void SaveConfig(AppConfig config)
    {
        var configPath = GetConfigFilePath();
        var directory = Path.GetDirectoryName(configPath);

        if (!string.IsNullOrEmpty(directory))
        {
            // Needed on first save, when the OneClickWork folder does not exist yet; it does
            // nothing if the folder is already there.
            Directory.CreateDirectory(directory);
        }

        var json = JsonSerializer.Serialize(config, JsonOptions);
        File.WriteAllText(configPath, json, Encoding.UTF8);
    }
}
