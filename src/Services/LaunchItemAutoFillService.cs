/*
 * Fills in a launch item's path, display name and icon from a path the user picked.
 * BuildFromSelectedPath trims the path once and passes it to GetDefaultName and
 * SaveAssociatedIcon. GetDefaultName chooses a naming rule from the normalized type.
 * SaveAssociatedIcon extracts the shell icon of an existing file and caches it as a PNG, named by
 * a hash of the path. Any failure while getting or saving the icon gives an empty IconPath instead
 * of an exception.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace OneClickWork.Services;

public static class LaunchItemAutoFillService
{
    public static LaunchItemAutoFillResult BuildFromSelectedPath(
        string type,
        string selectedPath,
        string iconCacheDirectory)
    {
        var normalizedPath = selectedPath.Trim();

        return new LaunchItemAutoFillResult
        {
            Path = normalizedPath,
            Name = GetDefaultName(type, normalizedPath),
            IconPath = SaveAssociatedIcon(normalizedPath, iconCacheDirectory)
        };
    }

    private static string GetDefaultName(string type, string path)
    {
        var normalizedType = NormalizeType(type);

        if (normalizedType == "url")
        {
            if (Uri.TryCreate(path, UriKind.Absolute, out var uri)
                && !string.IsNullOrWhiteSpace(uri.Host))
            {
                return uri.Host.Replace("www.", string.Empty);
            }

            // Text that is not an absolute URI with a host, such as a bare word, is used unchanged
            // as the name.
            return path;
        }

        if (normalizedType == "folder")
        {
            var folderInfo = new DirectoryInfo(path);
            // Name is the last folder component; if it comes out blank, the full path is kept as
            // the name.
            return string.IsNullOrWhiteSpace(folderInfo.Name) ? path : folderInfo.Name;
        }

        // App, file and unrecognized types all use the file name without its extension, e.g.
        // "C:\Tools\code.exe" gives "code".
        var name = Path.GetFileNameWithoutExtension(path);
        return string.IsNullOrWhiteSpace(name) ? path : name;
    }

    private static string SaveAssociatedIcon(string filePath, string iconCacheDirectory)
    {
        // URLs and folder paths fail this check, so only existing files get an icon.
        if (!File.Exists(filePath))
        {
            return string.Empty;
        }

        Icon? icon = null;

        try
        {
            icon = Icon.ExtractAssociatedIcon(filePath);
            if (icon == null)
            {
                return string.Empty;
            }

            Directory.CreateDirectory(iconCacheDirectory);

            // The same path always hashes to the same file name, so an icon is saved once and
            // reused by the check below, and the name holds no path characters.
            var fileName = BuildSafeIconFileName(filePath);
            var iconPath = Path.Combine(iconCacheDirectory, fileName);

            if (File.Exists(iconPath))
            {
                return iconPath;
            }

            using var iconBitmap = icon.ToBitmap();
            iconBitmap.Save(iconPath, ImageFormat.Png);

            return iconPath;
        }
        catch
        {
            return string.Empty;
        }
        finally
        {
            // Runs on every exit, including the early returns and the catch, so the extracted icon
            // is always released.
            icon?.Dispose();
        }
    }

    private static string BuildSafeIconFileName(string filePath)
    {
        // SHA-256 over the UTF-8 path gives 32 bytes, written as 64 lowercase hex characters.
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(filePath));
        var hash = Convert.ToHexString(bytes).ToLowerInvariant();

        return $"{hash}.png";
    }

    private static string NormalizeType(string type)
    {
        // ToLowerInvariant makes the English labels case-insensitive; any unknown label maps to an
        // empty string.
        return type.Trim().ToLowerInvariant() switch
        {
            "app" or "应用程序" => "app",
            "文件夹" or "folder" => "folder",
            "url" or "网址" => "url",
            "file" or "文件" => "file",
            _ => string.Empty
        };
    }
}

/// <summary>
/// Output of BuildFromSelectedPath; IconPath stays empty when no icon was cached.
/// </summary>
public class LaunchItemAutoFillResult
{
    public string Path { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string IconPath { get; set; } = string.Empty;
}
