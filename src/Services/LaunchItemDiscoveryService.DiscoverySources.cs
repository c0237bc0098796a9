/*
 * Gathers launch entries from two kinds of source: a list of desktop and Start-menu folders to
 * scan, extended with OneDrive desktop folders, and the shell's AppsFolder, read through
 * late-bound COM calls. AppsFolder entries pass a chain of filters before being converted to
 * LaunchItem and handed to AddOrReplaceCandidate in the shared dictionary. The filters cover
 * blocked name and path parts, prefixes and endings, web links, the Windows folder and
 * installer-like file names. Scan failures become warnings in the result instead of exceptions,
 * and the COM objects the scan acquires are released in finally blocks. IsScanCandidateItem is a
 * separate filter that keeps only app-type items with a name and launch path, outside blocked
 * names and the Windows folder.
 */
using OneClickWork.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace OneClickWork.Services;

/// <summary>
/// 负责收集候选入口的来源目录和来源类型。
/// </summary>
public partial class LaunchItemDiscoveryService
{
    /// <summary>
    /// 收集扫描目录，含桌面、开始菜单和 OneDrive 回退路径。
    /// </summary>
    private static IEnumerable<ScanDirectory> GetScanDirectories()
    {
        // The flag is true only for the two Start-menu roots and false for every desktop folder.
        var directories = new List<ScanDirectory>
        {
            new(
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                false),
            new(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),
                false),
            new(
                Environment.GetFolderPath(Environment.SpecialFolder.StartMenu),
                true),
            new(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu),
                true)
        };

        // For each OneDrive root, both the English and the Chinese desktop folder names are added;
        // whether those folders exist is not checked here.
        foreach (var root in GetOneDriveRoots())
        {
            directories.Add(new ScanDirectory(Path.Combine(root, "Desktop"), false));
            directories.Add(new ScanDirectory(Path.Combine(root, "桌面"), false));
        }

        // Blank entries, such as special folders that resolve to an empty string, are removed
        // before GetFullPath, which throws on empty input. Duplicates are then folded by full path
        // without a trailing separator, case-insensitively, keeping the first. So a folder listed
        // twice is scanned once, with the flag of its earlier entry.
        return directories
            .Where(directory => !string.IsNullOrWhiteSpace(directory.Path))
            .GroupBy(
                directory => Path.GetFullPath(directory.Path).TrimEnd(Path.DirectorySeparatorChar),
                StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First());
    }

    /// <summary>
    /// 读取所有已知的 OneDrive 根路径。
    /// </summary>
    private static IEnumerable<string> GetOneDriveRoots()
    {
        // Unset or blank variables are dropped and the rest trimmed, then case-insensitive
        // duplicates are removed, so one folder named by two variables yields a single root.
        return new[] { "OneDrive", "OneDriveCommercial", "OneDriveConsumer" }
            .Select(Environment.GetEnvironmentVariable)
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(path => path!.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// 判断文件扩展名是否属于支持的入口类型。
    /// </summary>
    private static bool IsSupportedPath(string path)
    {
        // The extension is looked up including its leading dot; a path with no extension yields an
        // empty string.
        return SupportedExtensions.Contains(Path.GetExtension(path));
    }

    /// <summary>
    /// 读取并转换 AppsFolder 里的用户可启动入口。
    /// </summary>
    private static void AddAppsFolderItems(
        LaunchItemDiscoveryResult result,
        Dictionary<string, LaunchItemCandidate> items,
        string iconCacheDirectory)
    {
        object? shellApplication = null;
        object? appsFolder = null;
        object? folderItems = null;
        try
        {
            // A missing Shell.Application registration ends the scan quietly with no warning,
            // while failing COM calls further on are turned into warnings.
            var shellType = Type.GetTypeFromProgID("Shell.Application");
            if (shellType is null)
            {
                return;
            }

            shellApplication = Activator.CreateInstance(shellType);
            if (shellApplication is null)
            {
                return;
            }

            // NameSpace is called late-bound with AppsFolderPath; a null folder or a null item
            // collection also ends the scan without a warning.
            appsFolder = shellApplication.GetType().InvokeMember(
                "NameSpace",
                System.Reflection.BindingFlags.InvokeMethod,
                null,
                shellApplication,
                [AppsFolderPath]);
            if (appsFolder is null)
            {
                return;
            }

            folderItems = appsFolder.GetType().InvokeMember(
                "Items",
                System.Reflection.BindingFlags.InvokeMethod,
                null,
                appsFolder,
                null);
            if (folderItems is null)
            {
                return;
            }

            // Count is read once up front, and entries are then fetched one by one through
            // Item(index).
            var count = Convert.ToInt32(folderItems.GetType().InvokeMember(
                "Count",
                System.Reflection.BindingFlags.GetProperty,
                null,
                folderItems,
                null));

            for (var index = 0; index < count; index++)
            {
                object? folderItem = null;
                // The per-entry try lets one failing entry be recorded as a warning and skipped
                // while the loop moves on to the next index.
                try
                {
                    folderItem = folderItems.GetType().InvokeMember(
                        "Item",
                        System.Reflection.BindingFlags.InvokeMethod,
                        null,
                        folderItems,
                        new object[] { index });
                    var item = BuildFromAppsFolderItem(folderItem, iconCacheDirectory);
                    if (item is null)
                    {
                        continue;
                    }

                    // The item's own Path doubles as the source path, so for package entries the
                    // rank checks see the AppsFolder prefix on both sides.
                    AddOrReplaceCandidate(items, item, item.Path);
                }
                catch (Exception exception) when (
                    exception is InvalidOperationException or
                    COMException or
                    UnauthorizedAccessException or
                    System.Reflection.TargetInvocationException)
                {
                    AddWarning(result.Warnings, $"AppsFolder item skipped: {exception.Message}");
                }
                finally
                {
                    // Each folder item is released inside the loop, whether it was added, skipped
                    // or failed.
                    ReleaseComObject(folderItem);
                }
            }
        }
        catch (Exception exception) when (
            exception is InvalidOperationException or
            COMException or
            UnauthorizedAccessException or
            System.Reflection.TargetInvocationException)
        {
            AddWarning(result.Warnings, $"AppsFolder scan failed: {exception.Message}");
        }
        finally
        {
            // Objects are released in reverse order of creation; each call ignores null and
            // non-COM values, so early returns above are covered.
            ReleaseComObject(folderItems);
            ReleaseComObject(appsFolder);
            ReleaseComObject(shellApplication);
        }
    }

    /// <summary>
    /// 把 AppsFolder 条目转换成可展示候选项。
    /// </summary>
    private static LaunchItem? BuildFromAppsFolderItem(object? folderItem, string iconCacheDirectory)
    {
        if (folderItem is null)
        {
            return null;
        }

        // Name and Path are read as late-bound properties; null becomes an empty string and both
        // are trimmed.
        var name = Convert.ToString(
            folderItem.GetType().InvokeMember(
                "Name",
                System.Reflection.BindingFlags.GetProperty,
                null,
                folderItem,
                null)) ?? string.Empty;
        name = name.Trim();

        var path = Convert.ToString(
            folderItem.GetType().InvokeMember(
                "Path",
                System.Reflection.BindingFlags.GetProperty,
                null,
                folderItem,
                null)) ?? string.Empty;
        path = path.Trim();

        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        if (!IsUserFacingAppsFolderItem(name, path))
        {
            return null;
        }

        // An entry whose Path is an existing file becomes an ordinary executable item, but the
        // shell's display name replaces the file-derived one.
        if (File.Exists(path))
        {
            var item = BuildExecutableItem(path, iconCacheDirectory);
            if (!string.IsNullOrWhiteSpace(name))
            {
                item.Name = name;
            }

            return item;
        }

        // Otherwise the path is handled as a package id and given the AppsFolder prefix. Both Path
        // and TargetPath hold it, so GetLaunchPath yields the same value either way.
        var launchPath = NormalizeAppsFolderLaunchPath(path);

        return new LaunchItem
        {
            Name = string.IsNullOrWhiteSpace(name) ? path : name,
            ItemType = "app",
            Type = "app",
            Path = launchPath,
            TargetPath = launchPath
        };
    }

    /// <summary>
    /// 把 AppsFolder 候选路径规范成可启动格式。
    /// </summary>
    private static string NormalizeAppsFolderLaunchPath(string path)
    {
        var normalizedPath = path.Trim();
        // Example: a bare "Pkg_x!App" becomes AppsFolderPathPrefix followed by "Pkg_x!App", while
        // input that already has the prefix is only trimmed.
        if (!normalizedPath.StartsWith(AppsFolderPathPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return AppsFolderPathPrefix + normalizedPath;
        }

        return normalizedPath;
    }

    /// <summary>
    /// 判断 AppsFolder 条目是否应该展示为用户入口。
    /// </summary>
    private static bool IsUserFacingAppsFolderItem(string name, string path)
    {
        var trimmedName = name.Trim();
        var trimmedPath = path.Trim();
        // Rejected outright: blank names or paths, blocked name or path parts, http(s) links and
        // blocked prefixes. An existing file passes only if it is an .exe outside the Windows
        // folder and its file name isn't blocked. Any other path must avoid the blocked endings
        // and contain '!'.
        if (string.IsNullOrWhiteSpace(trimmedName) || string.IsNullOrWhiteSpace(trimmedPath))
        {
            return false;
        }

        if (HasBlockedNamePart(trimmedName) || HasBlockedAppsFolderPathPart(trimmedPath))
        {
            return false;
        }

        if (IsHttpUrl(trimmedPath) || HasBlockedAppsFolderPathPrefix(trimmedPath))
        {
            return false;
        }

        if (File.Exists(trimmedPath))
        {
            return IsExecutablePath(trimmedPath) &&
                   !HasBlockedExecutableFileName(trimmedPath) &&
                   !IsWindowsSystemPath(trimmedPath);
        }

        if (HasBlockedAppsFolderPathEnding(trimmedPath))
        {
            return false;
        }

        return IsAppsFolderPackagePath(trimmedPath);
    }

    /// <summary>
    /// 判断候选是否属于需要纳入扫描结果的项。
    /// </summary>
    private static bool IsScanCandidateItem(LaunchItem item, string sourcePath)
    {
        // Either type field equal to "app" (case-insensitive) is enough, so url items and other
        // types are excluded here.
        if (!string.Equals(item.ItemType, "app", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(item.Type, "app", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // TargetPath is preferred when it isn't blank; unlike GetLaunchPath, ItemType isn't
        // rechecked and nothing is trimmed.
        var launchPath = !string.IsNullOrWhiteSpace(item.TargetPath) ? item.TargetPath : item.Path;
        if (string.IsNullOrWhiteSpace(item.Name) || string.IsNullOrWhiteSpace(launchPath))
        {
            return false;
        }

        // The source file name is checked too, so a blocked shortcut name rejects the item even
        // when its target looks ordinary.
        if (HasBlockedNamePart(item.Name) ||
            HasBlockedExecutableFileName(launchPath) ||
            HasBlockedExecutableFileName(sourcePath))
        {
            return false;
        }

        return !IsWindowsSystemPath(launchPath);
    }

    /// <summary>
    /// 判断名称是否包含应排除的关键词。
    /// </summary>
    private static bool HasBlockedNamePart(string name)
    {
        // Name matching uses current-culture case rules, while the path checks below are ordinal.
        return BlockedNameParts.Any(part => name.Contains(part, StringComparison.CurrentCultureIgnoreCase));
    }

    /// <summary>
    /// 判断 AppsFolder 路径是否以应排除的前缀开头。
    /// </summary>
    private static bool HasBlockedAppsFolderPathPrefix(string path)
    {
        return AppsFolderBlockedPathPrefixes.Any(prefix =>
            path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// 判断 AppsFolder 路径是否包含应排除的关键词。
    /// </summary>
    private static bool HasBlockedAppsFolderPathPart(string path)
    {
        return AppsFolderBlockedPathParts.Any(part => path.Contains(part, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// 判断 AppsFolder 路径是否以应排除的扩展名结束。
    /// </summary>
    private static bool HasBlockedAppsFolderPathEnding(string path)
    {
        return AppsFolderBlockedPathEndings.Any(ending => path.EndsWith(ending, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// 判断可执行文件名是否属于安装、升级或卸载辅助项。
    /// </summary>
    private static bool HasBlockedExecutableFileName(string path)
    {
        var fileName = Path.GetFileNameWithoutExtension(path);
        // The extension is removed before matching, and the shared name list is applied alongside
        // a list used only for file names.
        return BlockedNameParts.Any(part => fileName.Contains(part, StringComparison.CurrentCultureIgnoreCase)) ||
               BlockedExecutableFileNameParts.Any(part => fileName.Contains(part, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// 判断文件路径是否是可执行文件。
    /// </summary>
    private static bool IsExecutablePath(string path)
    {
        return string.Equals(Path.GetExtension(path), ".exe", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// 判断路径是否像 AppsFolder 的 MSIX 条目。
    /// </summary>
    private static bool IsAppsFolderPackagePath(string path)
    {
        // Any '!' counts, matching the family!app shape of AppsFolder package ids.
        return path.Contains('!');
    }

    /// <summary>
    /// 识别 Windows 系统目录下的可执行项。
    /// </summary>
    private static bool IsWindowsSystemPath(string path)
    {
        // When the Windows folder can't be resolved, no path is treated as a system path.
        var windowsRoot = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        if (string.IsNullOrWhiteSpace(windowsRoot))
        {
            return false;
        }

        try
        {
            // A separator is appended to the normalized root, so C:\Windows\System32\x.exe matches
            // while C:\WindowsApps\x.exe and the root itself do not.
            var normalizedPath = Path.GetFullPath(path);
            var normalizedRoot = Path.GetFullPath(windowsRoot).TrimEnd(Path.DirectorySeparatorChar);
            return normalizedPath.StartsWith(
                normalizedRoot + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception exception) when (
            exception is ArgumentException or
            NotSupportedException or
            PathTooLongException)
        {
            return false;
        }
    }
}
