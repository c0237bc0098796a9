/*
 * Keeps one candidate per trimmed display name when launch items come from several discovery
 * sources, and decides which duplicate is kept. AddOrReplaceCandidate keys the shared dictionary
 * by name and asks IsPreferredCandidate whether a newcomer should replace the stored entry. That
 * comparison looks first at a source rank, where ordinary is 0, AppsFolder is 1, Windows system is
 * 2 and lower wins. Next it looks at a quality score, where higher wins, and last at the launch
 * path in ordinal, case-insensitive order. GetLaunchPath supplies the path all of these checks
 * inspect.
 */
using OneClickWork.Models;
using System;
using System.Collections.Generic;
using System.IO;

namespace OneClickWork.Services;

/// <summary>
/// 负责候选列表归一化、去重和优先级处理。
/// </summary>
public partial class LaunchItemDiscoveryService
{
    /// <summary>
    /// 把结果集合整理成稳定、可展示的候选列表。
    /// </summary>
    private static void AddOrReplaceCandidate(
        Dictionary<string, LaunchItemCandidate> items,
        LaunchItem item,
        string sourcePath)
    {
        // Items whose name is blank after trimming get an empty key and are dropped silently, so
        // nameless entries never reach the list.
        var key = BuildDisplayNameDeduplicateKey(item);
        if (string.IsNullOrWhiteSpace(key))
        {
            return;
        }

        var candidate = new LaunchItemCandidate(item, sourcePath);
        // A new key is stored outright. On a collision the incoming candidate replaces the stored
        // one only when it wins the comparison. On a full tie of rank, score and path, the entry
        // seen first stays.
        if (!items.TryGetValue(key, out var existingCandidate) ||
            IsPreferredCandidate(candidate, existingCandidate))
        {
            items[key] = candidate;
        }
    }

    /// <summary>
    /// 以展示名称作为跨来源去重键。
    /// </summary>
    private static string BuildDisplayNameDeduplicateKey(LaunchItem item)
    {
        // Only leading and trailing whitespace is removed, so " Foo" and "Foo" collide, and a null
        // name becomes the empty key that the caller rejects.
        return (item.Name ?? string.Empty).Trim();
    }

    /// <summary>
    /// 比较重复候选谁更适合保留。
    /// </summary>
    private static bool IsPreferredCandidate(
        LaunchItemCandidate candidate,
        LaunchItemCandidate existingCandidate)
    {
        var candidateRank = GetCandidateRank(candidate);
        var existingRank = GetCandidateRank(existingCandidate);
        if (candidateRank != existingRank)
        {
            return candidateRank < existingRank;
        }

        var candidateScore = GetCandidateQualityScore(candidate);
        var existingScore = GetCandidateQualityScore(existingCandidate);
        if (candidateScore != existingScore)
        {
            return candidateScore > existingScore;
        }

        // Makes the choice between otherwise equal candidates deterministic: the alphabetically
        // smaller launch path wins, and equal paths keep the existing entry.
        return string.Compare(
                   GetLaunchPath(candidate.Item),
                   GetLaunchPath(existingCandidate.Item),
                   StringComparison.OrdinalIgnoreCase) < 0;
    }

    /// <summary>
    /// 计算候选优先级，Windows 系统项排在普通项之后。
    /// </summary>
    private static int GetCandidateRank(LaunchItemCandidate candidate)
    {
        // The system check runs first, so an AppsFolder entry whose id looks like a Windows
        // package ranks 2, not 1.
        if (IsWindowsSystemCandidate(candidate.Item, candidate.SourcePath))
        {
            return 2;
        }

        return IsAppsFolderCandidate(candidate.Item, candidate.SourcePath) ? 1 : 0;
    }

    /// <summary>
    /// 用启动能力和媒体信息补足质量分。
    /// </summary>
    private static int GetCandidateQualityScore(LaunchItemCandidate candidate)
    {
        // Example: an .exe launch path with an icon but no working directory scores 4 + 2 = 6. A
        // non-exe path with both an icon and a working directory scores 2 + 1 = 3. The score only
        // decides between candidates of the same rank.
        var score = 0;
        if (IsExecutablePath(GetLaunchPath(candidate.Item)))
        {
            score += 4;
        }

        if (!string.IsNullOrWhiteSpace(candidate.Item.IconPath))
        {
            score += 2;
        }

        if (!string.IsNullOrWhiteSpace(candidate.Item.WorkingDirectory))
        {
            score += 1;
        }

        return score;
    }

    /// <summary>
    /// 判断候选是否来自 AppsFolder。
    /// </summary>
    private static bool IsAppsFolderCandidate(LaunchItem item, string sourcePath)
    {
        return IsAppsFolderLaunchPath(GetLaunchPath(item)) || IsAppsFolderLaunchPath(sourcePath);
    }

    /// <summary>
    /// 判断候选是否来自系统库。
    /// </summary>
    private static bool IsWindowsSystemCandidate(LaunchItem item, string sourcePath)
    {
        var launchPath = GetLaunchPath(item);
        return IsWindowsSystemPath(launchPath) ||
               IsWindowsSystemPath(sourcePath) ||
               IsWindowsAppsFolderPath(launchPath) ||
               IsWindowsAppsFolderPath(sourcePath);
    }

    /// <summary>
    /// 判断路径是否像 Windows AppsFolder 系统入口。
    /// </summary>
    private static bool IsWindowsAppsFolderPath(string path)
    {
        // The AppsFolder prefix is stripped before the package-name checks, so both prefixed and
        // bare ids match.
        var trimmedPath = path.Trim();
        if (trimmedPath.StartsWith(AppsFolderPathPrefix, StringComparison.OrdinalIgnoreCase))
        {
            trimmedPath = trimmedPath[AppsFolderPathPrefix.Length..];
        }

        return trimmedPath.StartsWith("Microsoft.Windows", StringComparison.OrdinalIgnoreCase) ||
               trimmedPath.StartsWith("MicrosoftWindows.", StringComparison.OrdinalIgnoreCase) ||
               trimmedPath.StartsWith("windows.", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// 判断路径是否属于 AppsFolder 协议。
    /// </summary>
    private static bool IsAppsFolderLaunchPath(string path)
    {
        return path.Trim().StartsWith(AppsFolderPathPrefix, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// 返回实际启动时优先使用的路径。
    /// </summary>
    private static string GetLaunchPath(LaunchItem item)
    {
        // ItemType is compared after trimming and lowercasing, so " App " also counts; a null or
        // whitespace-only TargetPath falls back to Path.
        return string.Equals(item.ItemType?.Trim().ToLowerInvariant(), "app", StringComparison.Ordinal) &&
               !string.IsNullOrWhiteSpace(item.TargetPath)
            ? item.TargetPath.Trim()
            : item.Path.Trim();
    }
}
