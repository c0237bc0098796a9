/*
 * Pairs discovered launch items with warning messages gathered alongside them.
 */
using OneClickWork.Models;

namespace OneClickWork.Services;

public class LaunchItemDiscoveryResult
{
    public List<LaunchItem> Items { get; set; } = new();

    public List<string> Warnings { get; set; } = new();
}
