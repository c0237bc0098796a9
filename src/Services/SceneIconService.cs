/*
 * Manages the icon images offered for scenes and remembers which icon each scene uses. The icon
 * files live in an Icons folder under an Assets directory, found by searching upward from the
 * application directory and then the working directory. The scene-to-file-name map is kept as JSON
 * under the user's application data folder. Public calls reload the map and rescan the folder, so
 * no state is kept between calls. Lookups fall back from a scene's own icon to the first available
 * icon and then to app.ico in Assets.
 */
using System.IO;
using System.Text.Json;

namespace OneClickWork.Services;

public class SceneIconService
{
    private static readonly HashSet<string> SupportedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".png",
        ".jpg",
        ".jpeg",
        ".bmp",
        ".ico"
    };

    private static readonly HashSet<char> InvalidFileNameChars = new(Path.GetInvalidFileNameChars());
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    /// <summary>
    /// Creating the folder first lets a fresh install return an empty list instead of failing.
    /// Sorting by name without regard to case decides which icon counts as the default.
    /// </summary>
    public List<SceneIconOption> GetAvailableIcons()
    {
        var iconsDirectory = GetIconsDirectory();
        Directory.CreateDirectory(iconsDirectory);

        return Directory.GetFiles(iconsDirectory)
            .Where(path => SupportedExtensions.Contains(Path.GetExtension(path)))
            .OrderBy(path => Path.GetFileName(path), StringComparer.OrdinalIgnoreCase)
            .Select(path => new SceneIconOption
            {
                FileName = Path.GetFileName(path),
                FullPath = path,
                DisplayName = Path.GetFileNameWithoutExtension(path)
            })
            .ToList();
    }

    public string GetDefaultIconFileName()
    {
        return GetAvailableIcons().FirstOrDefault()?.FileName ?? string.Empty;
    }

    public string GetSceneIconFileName(string sceneId)
    {
        var mappings = LoadMappings();
        // A scene with no entry or a blank entry gets the default, which is the alphabetically
        // first icon, or empty when the folder has none.
        return mappings.TryGetValue(sceneId, out var iconFileName) && !string.IsNullOrWhiteSpace(iconFileName)
            ? iconFileName
            : GetDefaultIconFileName();
    }

    public string GetSceneIconPath(string sceneId)
    {
        var iconFileName = GetSceneIconFileName(sceneId);
        return ResolveIconPath(iconFileName);
    }

    public string ResolveIconPath(string iconFileName)
    {
        if (!string.IsNullOrWhiteSpace(iconFileName))
        {
            // Only the file name part is kept, so a stored value such as a full path still
            // resolves inside the Icons folder.
            var fileName = Path.GetFileName(iconFileName);
            var iconFullPath = Path.Combine(GetIconsDirectory(), fileName);
            if (File.Exists(iconFullPath))
            {
                return iconFullPath;
            }
        }

        // When the named file is gone or no name was given, app.ico is returned if it exists, and
        // otherwise an empty string.
        var defaultIconPath = GetDefaultAppIconPath();
        return File.Exists(defaultIconPath) ? defaultIconPath : string.Empty;
    }

    public void SaveSceneIcon(string sceneId, string iconFileName)
    {
        if (string.IsNullOrWhiteSpace(sceneId))
        {
            return;
        }

        var mappings = LoadMappings();
        // Saving a blank icon name removes the entry, so the scene falls back to the default icon.
        if (string.IsNullOrWhiteSpace(iconFileName))
        {
            mappings.Remove(sceneId);
        }
        else
        {
            mappings[sceneId] = Path.GetFileName(iconFileName);
        }

        SaveMappings(mappings);
    }

    public void DeleteSceneIcon(string sceneId)
    {
        if (string.IsNullOrWhiteSpace(sceneId))
        {
            return;
        }

        var mappings = LoadMappings();
        // The file is rewritten only when an entry was actually removed.
        if (mappings.Remove(sceneId))
        {
            SaveMappings(mappings);
        }
    }

    public SceneIconOption ImportIcon(string sourcePath)
    {
        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
        {
            throw new FileNotFoundException("选择的图标文件不存在。", sourcePath);
        }

        var extension = Path.GetExtension(sourcePath);
        if (!SupportedExtensions.Contains(extension))
        {
            throw new InvalidOperationException("只支持 png、jpg、jpeg、bmp、ico 格式的图标。");
        }

        var iconsDirectory = GetIconsDirectory();
        Directory.CreateDirectory(iconsDirectory);

        // Names that are blank after cleaning become "icon", and the extension is lowercased, so
        // "Logo.PNG" is copied as "Logo.png".
        var baseName = SanitizeFileName(Path.GetFileNameWithoutExtension(sourcePath));
        if (string.IsNullOrWhiteSpace(baseName))
        {
            baseName = "icon";
        }

        var targetPath = GetUniqueIconPath(iconsDirectory, baseName, extension.ToLowerInvariant());
        // GetUniqueIconPath picked a name that did not exist yet, so the copy does not replace an
        // existing icon.
        File.Copy(sourcePath, targetPath);

        return new SceneIconOption
        {
            FileName = Path.GetFileName(targetPath),
            FullPath = targetPath,
            DisplayName = Path.GetFileNameWithoutExtension(targetPath)
        };
    }

    public string GetDefaultAppIconPath()
    {
        return Path.Combine(GetAssetsDirectory(), "app.ico");
    }

    private string GetIconsDirectory()
    {
        return Path.Combine(GetAssetsDirectory(), "Icons");
    }

    private string GetAssetsDirectory()
    {
        // The application directory is searched first. If neither search finds an Assets folder,
        // the path under the application directory is returned even though it does not exist.
        var assetsDirectory = FindDirectoryUpwards(AppContext.BaseDirectory, "Assets")
            ?? FindDirectoryUpwards(Environment.CurrentDirectory, "Assets");

        return string.IsNullOrWhiteSpace(assetsDirectory)
            ? Path.Combine(AppContext.BaseDirectory, "Assets")
            : assetsDirectory;
    }

    private static string? FindDirectoryUpwards(string startDirectory, string relativePath)
    {
        var directory = new DirectoryInfo(startDirectory);
        // Checks each ancestor up to the root: starting at C:\a\b, it tries C:\a\b\Assets, then
        // C:\a\Assets, then C:\Assets.
        while (directory != null)
        {
            var candidatePath = Path.Combine(directory.FullName, relativePath);
            if (Directory.Exists(candidatePath))
            {
                return candidatePath;
            }

            directory = directory.Parent;
        }

        return null;
    }

    private Dictionary<string, string> LoadMappings()
    {
        var mappingPath = GetMappingsPath();
        if (!File.Exists(mappingPath))
        {
            return new Dictionary<string, string>();
        }

        try
        {
            var content = File.ReadAllText(mappingPath, System.Text.Encoding.UTF8);
            // A missing, unreadable or malformed map file yields an empty map, and the next save
            // then rewrites the file with only the entries in that map.
            return JsonSerializer.Deserialize<Dictionary<string, string>>(content, JsonOptions)
                ?? new Dictionary<string, string>();
        }
        catch
        {
            return new Dictionary<string, string>();
        }
    }

    private void SaveMappings(Dictionary<string, string> mappings)
    {
        var mappingPath = GetMappingsPath();
        var mappingDirectory = Path.GetDirectoryName(mappingPath);
        if (!string.IsNullOrWhiteSpace(mappingDirectory))
        {
            Directory.CreateDirectory(mappingDirectory);
        }

        var content = JsonSerializer.Serialize(mappings, JsonOptions);
        File.WriteAllText(mappingPath, content, System.Text.Encoding.UTF8);
    }

    private static string GetMappingsPath()
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        return Path.Combine(appData, "OneClickWork", "scene-icons.json");
    }

    private static string GetUniqueIconPath(string directory, string baseName, string extension)
    {
        var candidatePath = Path.Combine(directory, baseName + extension);
        var index = 1;
        // Appends _1, _2 and so on until a free name is found, so with logo.png and logo_1.png
        // present it returns logo_2.png.
        while (File.Exists(candidatePath))
        {
            candidatePath = Path.Combine(directory, $"{baseName}_{index}{extension}");
            index++;
        }

        return candidatePath;
    }

    private static string SanitizeFileName(string fileName)
    {
        var chars = fileName.Trim().ToCharArray();
        for (var index = 0; index < chars.Length; index++)
        {
            if (InvalidFileNameChars.Contains(chars[index]))
            {
                chars[index] = '_';
            }
        }

        // Invalid characters become underscores and trailing dots are removed, so "my:icon."
        // becomes "my_icon".
        return new string(chars).Trim().TrimEnd('.');
    }
}

public class SceneIconOption
{
    public string FileName { get; set; } = string.Empty;

    public string FullPath { get; set; } = string.Empty;

    public string DisplayName { get; set; } = string.Empty;
}
