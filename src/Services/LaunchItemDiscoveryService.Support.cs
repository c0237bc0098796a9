/*
 * Helpers shared by the discovery parts. Display names fall back from the source file name to the
 * target name or the URL host. URLs are normalized to http(s) and validated. Associated icons are
 * cached as PNG files named by a SHA-256 hash of the source path. Warnings are collected without
 * duplicates, and COM wrappers are released. Icon saving never throws: any failure returns an
 * empty path, which the candidate quality score counts as no icon.
 */
using OneClickWork.Models;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace OneClickWork.Services;

/// <summary>
/// 负责名称派生、URL 规范化和图标提取。
/// </summary>
public partial class LaunchItemDiscoveryService
{
    /// <summary>
    /// 生成快捷方式展示名称。
    /// </summary>
    private static string GetShortcutName(string shortcutPath, string targetPath)
    {
        // The shortcut's own file name wins; the target's name is used only when that is blank.
        var shortcutName = GetFileNameWithoutExtension(shortcutPath);
        if (!string.IsNullOrWhiteSpace(shortcutName))
        {
            return shortcutName;
        }

        return GetFileNameWithoutExtension(targetPath);
    }

    /// <summary>
    /// 生成 URL 展示名称。
    /// </summary>
    private static string GetUrlName(string sourcePath, string url)
    {
        var sourceName = GetFileNameWithoutExtension(sourcePath);
        if (!string.IsNullOrWhiteSpace(sourceName))
        {
            return sourceName;
        }

        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || string.IsNullOrWhiteSpace(uri.Host))
        {
            return url;
        }

        return uri.Host.Replace("www.", string.Empty, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// 获取不带扩展名的文件名，无法识别时回退为原路径。
    /// </summary>
    private static string GetFileNameWithoutExtension(string path)
    {
        // When the path has no file-name part, for instance it ends in a separator, the input
        // itself is returned.
        var fileName = Path.GetFileNameWithoutExtension(path);
        if (!string.IsNullOrWhiteSpace(fileName))
        {
            return fileName;
        }

        return path;
    }

    /// <summary>
    /// 规范化用户输入的 URL。
    /// </summary>
    private static string NormalizeUrl(string url)
    {
        var trimmedUrl = url.Trim();
        // Text that already has an http or https scheme is kept as it is, and blank input stays
        // blank so that IsHttpUrl rejects it.
        if (string.IsNullOrWhiteSpace(trimmedUrl) ||
            trimmedUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            trimmedUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            return trimmedUrl;
        }

        return "https://" + trimmedUrl;
    }

    /// <summary>
    /// 判断值是否是 http 或 https 绝对地址。
    /// </summary>
    private static bool IsHttpUrl(string value)
    {
        // The value must parse as an absolute URI, so relative text fails even when it looks like
        // a host.
        return Uri.TryCreate(value, UriKind.Absolute, out var uri) &&
               (string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// 提取文件关联图标并缓存为 PNG，失败时返回空字符串。
    /// </summary>
    private static string SaveAssociatedIcon(string filePath, string iconCacheDirectory)
    {
        // A missing file returns early without creating the cache directory.
        if (!File.Exists(filePath))
        {
            return string.Empty;
        }

        Icon? icon = null;
        try
        {
            icon = Icon.ExtractAssociatedIcon(filePath);
            if (icon is null)
            {
                return string.Empty;
            }

            Directory.CreateDirectory(iconCacheDirectory);
            // The cache name depends only on the path, so once a PNG exists for a source it is
            // returned without redrawing.
            var iconPath = Path.Combine(iconCacheDirectory, BuildSafeIconFileName(filePath));
            if (File.Exists(iconPath))
            {
                return iconPath;
            }

            using var bitmap = icon.ToBitmap();
            bitmap.Save(iconPath, ImageFormat.Png);
            return iconPath;
        }
        catch
        {
            // Any failure while extracting, creating the directory or saving yields an empty path;
            // the finally disposes the icon in every case.
            return string.Empty;
        }
        finally
        {
            icon?.Dispose();
        }
    }

    /// <summary>
    /// 用路径哈希生成稳定的图标缓存文件名。
    /// </summary>
    private static string BuildSafeIconFileName(string filePath)
    {
        // The UTF-8 bytes of the path are hashed exactly as given, so different spellings of one
        // file get separate entries; the name is 64 lowercase hex characters plus ".png".
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(filePath))).ToLowerInvariant() + ".png";
    }

    /// <summary>
    /// 添加不重复的非空警告。
    /// </summary>
    private static void AddWarning(List<string> warnings, string? warning)
    {
        // Contains compares ordinally and case-sensitively, so warnings differing only in case are
        // both kept.
        if (!string.IsNullOrWhiteSpace(warning) && !warnings.Contains(warning))
        {
            warnings.Add(warning);
        }
    }

    /// <summary>
    /// 释放 COM 对象。
    /// </summary>
    private static void ReleaseComObject(object? instance)
    {
        if (instance != null && Marshal.IsComObject(instance))
        {
            // FinalReleaseComObject drops every reference the runtime wrapper holds at once, not
            // just one count.
            Marshal.FinalReleaseComObject(instance);
        }
    }
}
