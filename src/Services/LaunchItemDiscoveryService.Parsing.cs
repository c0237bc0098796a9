/*
 * Turns source files into launch data. BuildUrlItem normalizes and checks a web address, then
 * builds a "url" item named after its source file, with an icon cached from that file.
 * ReadShortcut opens a .lnk file through the WScript.Shell COM object and copies its target,
 * arguments and working directory. ReadInternetShortcutUrl pulls the address out of a .url file.
 * ReadShortcut throws when the COM server is missing or can't be created.
 */
using OneClickWork.Models;
using System;
using System.IO;

namespace OneClickWork.Services;

/// <summary>
/// 负责解析快捷方式、URL 快捷方式和可执行入口。
/// </summary>
public partial class LaunchItemDiscoveryService
{
    /// <summary>
    /// 构建 URL 候选项。
    /// </summary>
    private static LaunchItem? BuildUrlItem(
        string sourcePath,
        string url,
        string iconCacheDirectory,
        out string? warning)
    {
        // warning is set only when validation fails; a built item always comes with a null
        // warning.
        warning = null;
        var normalizedUrl = NormalizeUrl(url);
        if (!IsHttpUrl(normalizedUrl))
        {
            warning = $"网址无效：{Path.GetFileName(sourcePath)}";
            return null;
        }

        return new LaunchItem
        {
            Name = GetUrlName(sourcePath, normalizedUrl),
            ItemType = "url",
            Type = "url",
            Path = normalizedUrl,
            IconPath = SaveAssociatedIcon(sourcePath, iconCacheDirectory)
        };
    }

    /// <summary>
    /// 通过 WScript.Shell 读取 Windows 快捷方式。
    /// </summary>
    private static ShortcutInfo ReadShortcut(string shortcutPath)
    {
        object? shell = null;
        object? shortcut = null;
        try
        {
            var shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType is null)
            {
                throw new InvalidOperationException("WScript.Shell 不可用。");
            }

            shell = Activator.CreateInstance(shellType);
            if (shell is null)
            {
                throw new InvalidOperationException("WScript.Shell 初始化失败。");
            }

            // CreateShortcut loads the properties of the shortcut at that path; nothing is written
            // to disk unless Save is called.
            shortcut = shell.GetType().InvokeMember(
                "CreateShortcut",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.InvokeMethod,
                null,
                shell,
                new object[] { shortcutPath });

            // Null property values become empty strings, so every field of the result is non-null.
            return new ShortcutInfo
            {
                TargetPath = Convert.ToString(shortcut!.GetType().InvokeMember(
                    "TargetPath",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.GetProperty,
                    null,
                    shortcut,
                    null)) ?? string.Empty,
                Arguments = Convert.ToString(shortcut.GetType().InvokeMember(
                    "Arguments",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.GetProperty,
                    null,
                    shortcut,
                    null)) ?? string.Empty,
                WorkingDirectory = Convert.ToString(shortcut.GetType().InvokeMember(
                    "WorkingDirectory",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.GetProperty,
                    null,
                    shortcut,
                    null)) ?? string.Empty
            };
        }
        finally
        {
            // The shortcut is released before the shell, on success and on exception alike.
            ReleaseComObject(shortcut);
            ReleaseComObject(shell);
        }
    }

    /// <summary>
    /// 读取 Internet shortcut 中的 URL。
    /// </summary>
    private static string ReadInternetShortcutUrl(string urlFilePath)
    {
        // Lines are read lazily and the first one starting with URL= in any case wins, whatever
        // section it is in.
        foreach (var line in File.ReadLines(urlFilePath))
        {
            var trimmedLine = line.Trim();
            if (trimmedLine.StartsWith("URL=", StringComparison.OrdinalIgnoreCase))
            {
                return trimmedLine[4..].Trim();
            }
        }

        return string.Empty;
    }
}
