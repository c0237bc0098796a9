/*
 * Starts the enabled items of a scene one after another and returns a count of successes plus a
 * message for each failure. LaunchSceneAsync orders the items and waits each item's delay. It then
 * hands the item to LaunchItem, which resolves the item's kind from ItemType or Type, picks the
 * path and dispatches to an app, folder or shell launch. Launch errors come back as message
 * strings rather than exceptions, so one bad item ends the loop only when ContinueWhenFailed is
 * off.
 */
using System.Diagnostics;
using System.IO;
using OneClickWork.Models;

namespace OneClickWork.Services;

public class LaunchService
{
    private const string AppsFolderPathPrefix = "shell:AppsFolder\\";

    public async Task<LaunchResult> LaunchSceneAsync(LaunchScene scene, AppSettings settings)
    {
        var result = new LaunchResult();
        // A null item list is treated as empty, and OrderBy is stable, so items with equal Sort
        // keep their list order.
        var orderedItems = (scene.Items ?? new List<LaunchItem>())
            .Where(item => item.Enabled)
            .OrderBy(item => item.Sort)
            .ToList();

        foreach (var item in orderedItems)
        {
            // The delay runs before the item, including the first one, so a scene whose first item
            // has DelaySeconds 3 waits three seconds before anything starts.
            var delaySeconds = Math.Max(0, item.DelaySeconds);
            if (delaySeconds > 0)
            {
                await Task.Delay(TimeSpan.FromSeconds(delaySeconds));
            }

            var error = LaunchItem(item);
            if (error is null)
            {
                result.SuccessCount++;
            }
            else
            {
                result.Failures.Add(new LaunchFailure
                {
                    ItemName = item.Name,
                    ErrorMessage = error
                });

                // Stopping here leaves the later items neither counted as successes nor listed as
                // failures.
                if (!settings.ContinueWhenFailed)
                {
                    break;
                }
            }
        }

        return result;
    }

    private static string? LaunchItem(LaunchItem item)
    {
        // The path choice depends on the resolved type, so an unrecognized type still reads Path
        // and, if that is blank, is reported as a missing path rather than an unsupported type.
        var itemType = NormalizeType(item);
        var targetPath = GetLaunchPath(item, itemType).Trim();
        if (string.IsNullOrWhiteSpace(targetPath))
        {
            return "路径/地址不能为空。";
        }

        try
        {
            // An unrecognized type starts nothing and is reported below as an unsupported type
            // rather than a missing path. The started process is only a handle, so it is disposed.
            using Process? process = itemType switch
            {
                "app" => LaunchApp(item, targetPath),
                "folder" => LaunchFolder(targetPath),
                "url" or "file" => Process.Start(new ProcessStartInfo
                {
                    FileName = targetPath,
                    UseShellExecute = true
                }),
                _ => null
            };

            // Process.Start throws when it fails; it returns null when the shell hands the target
            // to an existing process, which is still a success for a known type.
            return string.IsNullOrEmpty(itemType)
                ? "不支持的启动类型：" + GetFirstValue(item.ItemType, item.Type)
                : null;
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }

    private static Process? LaunchApp(LaunchItem item, string targetPath)
    {
        // Apps folder entries are not files, so they skip the existence check and also ignore
        // Arguments and WorkingDirectory.
        if (IsAppsFolderPath(targetPath))
        {
            return LaunchAppsFolderApp(targetPath);
        }

        if (!File.Exists(targetPath))
        {
            throw new FileNotFoundException("应用不存在：" + targetPath, targetPath);
        }

        var startInfo = new ProcessStartInfo
        {
            FileName = targetPath,
            UseShellExecute = true
        };

        if (!string.IsNullOrWhiteSpace(item.Arguments))
        {
            startInfo.Arguments = item.Arguments;
        }

        if (!string.IsNullOrWhiteSpace(item.WorkingDirectory))
        {
            startInfo.WorkingDirectory = item.WorkingDirectory;
        }

        return Process.Start(startInfo);
    }

    private static Process? LaunchAppsFolderApp(string path)
    {
        // Explorer receives the shell path as a single argument through ArgumentList.
        return Process.Start(new ProcessStartInfo
        {
            FileName = "explorer.exe",
            UseShellExecute = false,
            ArgumentList = { path }
        });
    }

    private static Process? LaunchFolder(string path)
    {
        if (!Directory.Exists(path))
        {
            throw new DirectoryNotFoundException("文件夹不存在：" + path);
        }

        return Process.Start(new ProcessStartInfo
        {
            FileName = "explorer.exe",
            UseShellExecute = false,
            ArgumentList = { path }
        });
    }

    private static string GetLaunchPath(LaunchItem item, string itemType)
    {
        // For an app whose TargetPath is blank, Path is used: TargetPath "" with Path
        // "C:\Tools\a.exe" yields the latter. Every other type uses Path.
        return itemType switch
        {
            "app" => GetFirstValue(item.TargetPath, item.Path),
            _ => item.Path
        };
    }

    private static bool IsAppsFolderPath(string path)
    {
        return path.Trim().StartsWith(AppsFolderPathPrefix, StringComparison.OrdinalIgnoreCase);
    }

    private static string NormalizeType(LaunchItem item)
    {
        // ItemType is tried before Type and the first recognized value wins, so ItemType "" with
        // Type " Folder " normalizes to "folder". An empty result means neither field matched.
        foreach (var value in new[] { item.ItemType, item.Type })
        {
            var normalized = (value ?? string.Empty).Trim().ToLowerInvariant() switch
            {
                "app" or "应用" or "应用程序" => "app",
                "folder" or "文件夹" => "folder",
                "url" or "网址" => "url",
                "file" or "文件" => "file",
                _ => string.Empty
            };

            if (!string.IsNullOrWhiteSpace(normalized))
            {
                return normalized;
            }
        }

        return string.Empty;
    }

    private static string GetFirstValue(params string[] values)
    {
        // Returns the first non-blank argument, or empty when all are blank or null.
        return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? string.Empty;
    }
}

/// <summary>
/// For each item it attempts, LaunchSceneAsync either increments SuccessCount or adds a failure, so
/// the two together count the attempted items.
/// </summary>
public class LaunchResult
{
    public int SuccessCount { get; set; }

    public List<LaunchFailure> Failures { get; set; } = new();
}

public class LaunchFailure
{
    public string ItemName { get; set; } = string.Empty;

    public string ErrorMessage { get; set; } = string.Empty;
}
