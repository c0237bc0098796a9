/*
 * Plain data model for the saved configuration: global settings plus a list of scenes, each
 * holding the items that LaunchService starts in order.
 */
namespace OneClickWork.Models;

public class AppConfig
{
    public AppSettings Settings { get; set; } = new();

    public List<LaunchScene> Scenes { get; set; } = new();
}

public class AppSettings
{
    public bool AutoStartApp { get; set; }

    public bool RemindStartScene { get; set; } = true;

    /// <summary>
    /// Read by LaunchService: when false, the first failed item stops the rest of the scene.
    /// </summary>
    public bool ContinueWhenFailed { get; set; } = true;

    public string DefaultSceneId { get; set; } = string.Empty;

    public string LastSelectedSceneId { get; set; } = string.Empty;
}

public class LaunchScene
{
    public string Id { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;

    public List<LaunchItem> Items { get; set; } = new();

    public string CreatedAt { get; set; } = string.Empty;

    public string UpdatedAt { get; set; } = string.Empty;
}

public class LaunchItem
{
    public string Id { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// ItemType is checked before Type when LaunchService resolves the kind of item, and either may
    /// hold an English or Chinese label.
    /// </summary>
    public string ItemType { get; set; } = string.Empty;

    public string Type { get; set; } = string.Empty;

    public string Path { get; set; } = string.Empty;

    /// <summary>
    /// Used only for app items, where it takes precedence over Path when it is not blank.
    /// </summary>
    public string TargetPath { get; set; } = string.Empty;

    public string Arguments { get; set; } = string.Empty;

    public string WorkingDirectory { get; set; } = string.Empty;

    public string IconPath { get; set; } = string.Empty;

    /// <summary>
    /// LaunchService waits this long before starting the item and treats negative values as zero.
    /// </summary>
    public int DelaySeconds { get; set; }

    public bool Enabled { get; set; }

    public int Sort { get; set; }
}
