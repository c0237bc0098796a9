/*
 * Checks that ConfigService writes a default config on first load, keeps scenes, items and
 * settings across instances, and handles a file holding null or broken JSON. Each test starts with
 * no config file, because the constructor deletes it and xUnit builds a new class instance for
 * every test. The expected file path sits under the temporary profile that TestEnvironment points
 * XDG_CONFIG_HOME at.
 */
using System.Text.Json;
using OneClickWork.Models;
using OneClickWork.Services;
using Xunit;

namespace OneClickWork.Tests;

public class ConfigServiceTests
{
    private readonly ConfigService _service = new();

    public ConfigServiceTests()
    {
        File.Delete(Path.Combine(TestEnvironment.AppData, "config.json"));
    }

    [Fact]
    public void FirstLoadCreatesAndWritesTheDefaultConfig()
    {
        var config = _service.LoadConfig();

        var scene = Assert.Single(config.Scenes);
        Assert.Equal("dev-work", scene.Id);
        Assert.Equal("开发工作", scene.Name);
        Assert.Equal("dev-work", config.Settings.DefaultSceneId);
        Assert.Equal("dev-work", config.Settings.LastSelectedSceneId);
        Assert.Equal(Path.Combine(TestEnvironment.AppData, "config.json"), _service.GetConfigFilePath());
        // The literal has a space after the colon, so the test expects indented JSON on disk, not
        // just a file that exists.
        Assert.Contains("\"DefaultSceneId\": \"dev-work\"", File.ReadAllText(_service.GetConfigFilePath()));
    }

    [Fact]
    public void SavedSceneWithItemsComesBackOnTheNextLoad()
    {
        var config = _service.LoadConfig();
        config.Scenes.Add(new LaunchScene
        {
            Id = "writing",
            Name = "写作",
            Description = "notes",
            CreatedAt = "2026-01-01T08:00:00.0000000+08:00",
            UpdatedAt = "2026-01-02T08:00:00.0000000+08:00",
            Items = [new LaunchItem { Id = "a", Name = "Docs", ItemType = "url", Path = "https://example.com", Enabled = true, Sort = 3 }]
        });
        config.Settings.ContinueWhenFailed = false;
        _service.SaveConfig(config);

        // A second ConfigService instance makes these values come from the file on disk rather
        // than from the first instance.
        var loaded = new ConfigService().LoadConfig();

        var scene = loaded.Scenes.Single(item => item.Id == "writing");
        Assert.Equal(("写作", "notes", "2026-01-01T08:00:00.0000000+08:00", "2026-01-02T08:00:00.0000000+08:00"),
            (scene.Name, scene.Description, scene.CreatedAt, scene.UpdatedAt));
        var item = Assert.Single(scene.Items);
        Assert.Equal(("Docs", "url", "https://example.com", true, 3), (item.Name, item.ItemType, item.Path, item.Enabled, item.Sort));
        Assert.False(loaded.Settings.ContinueWhenFailed);
    }

    [Fact]
    public void NullOrMalformedFileContent()
    {
        var path = _service.GetConfigFilePath();

        File.WriteAllText(path, "null");
        Assert.Equal("dev-work", Assert.Single(_service.LoadConfig().Scenes).Id);
        Assert.Contains("dev-work", File.ReadAllText(path));

        // A truncated document is not replaced by defaults: the JsonException reaches the caller,
        // unlike the literal null above.
        File.WriteAllText(path, "{ \"Scenes\": [");
        Assert.ThrowsAny<JsonException>(() => _service.LoadConfig());
    }
}
