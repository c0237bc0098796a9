/*
 * Runs whole scenes through LaunchService. The first test builds one item of each kind and checks
 * three things: enabled items succeed, an app runs with its arguments in its working directory,
 * and each url, file and folder ends up as a line in the file named by OPENED_LOG. The second
 * checks that failures come back in Sort order with their messages, and that turning
 * ContinueWhenFailed off stops at the first one.
 */
using OneClickWork.Models;
using OneClickWork.Services;
using Xunit;

namespace OneClickWork.Tests;

public class LaunchServiceTests
{
    private readonly LaunchService _service = new();

    [Fact]
    public async Task LaunchesTheEnabledItemsOfAScene()
    {
        var openedLog = Path.Combine(TestEnvironment.NewFolder("log"), "opened.log");
        Environment.SetEnvironmentVariable("OPENED_LOG", openedLog);
        var appFolder = TestEnvironment.NewFolder("app");
        var script = Path.Combine(appFolder, "tool.sh");
        // The script writes its arguments to ran.txt by a relative path, so the file appearing in
        // workFolder proves the working directory was applied; the mode change makes the script
        // executable.
        File.WriteAllText(script, "#!/bin/sh\necho \"$@\" > ran.txt\n");
        File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var workFolder = TestEnvironment.NewFolder("work");
        var folder = TestEnvironment.NewFolder("项目");
        var file = Path.Combine(folder, "notes.txt");
        File.WriteAllText(file, "notes");
        var scene = new LaunchScene
        {
            Items =
            [
                new LaunchItem { Name = "Tool", ItemType = "app", TargetPath = script, Arguments = "one two", WorkingDirectory = workFolder, Enabled = true },
                new LaunchItem { Name = "Folder", Type = "文件夹", Path = folder, Enabled = true },
                new LaunchItem { Name = "Site", ItemType = "url", Path = "https://example.com/docs", Enabled = true },
                new LaunchItem { Name = "Notes", ItemType = "file", Path = file, Enabled = true },
                new LaunchItem { Name = "Off", ItemType = "url", Path = "https://disabled.example", Enabled = false }
            ]
        };

        var result = await _service.LaunchSceneAsync(scene, new AppSettings());

        // The count is four, not five, because the disabled item is skipped rather than counted as
        // a failure.
        Assert.Equal(4, result.SuccessCount);
        Assert.Empty(result.Failures);
        var ran = Path.Combine(workFolder, "ran.txt");
        await WaitUntil(() => File.Exists(ran) && File.ReadAllText(ran).Length > 0);
        Assert.Equal("one two", File.ReadAllText(ran).Trim());
        // Launches are not awaited to completion, so the test polls; both sides are sorted because
        // the three opens may land in any order.
        await WaitUntil(() => File.Exists(openedLog) && File.ReadAllLines(openedLog).Length >= 3);
        Assert.Equal(
            new[] { "https://example.com/docs", file, folder }.Order(),
            File.ReadAllLines(openedLog).Order());
    }

    [Fact]
    public async Task FailuresComeBackAsMessagesInSortOrder()
    {
        var missingApp = Path.Combine(TestEnvironment.Root, "missing.exe");
        var missingFolder = Path.Combine(TestEnvironment.Root, "missing-folder");
        var scene = new LaunchScene
        {
            Items =
            [
                new LaunchItem { Name = "Blank", ItemType = "url", Path = "  ", Enabled = true, Sort = 3 },
                new LaunchItem { Name = "Folder", ItemType = "folder", Path = missingFolder, Enabled = true, Sort = 2 },
                new LaunchItem { Name = "App", ItemType = "app", Path = missingApp, Enabled = true, Sort = 1 },
                new LaunchItem { Name = "Printer", ItemType = "printer", Path = "lp0", Enabled = true, Sort = 4 }
            ]
        };

        var result = await _service.LaunchSceneAsync(scene, new AppSettings { ContinueWhenFailed = true });

        Assert.Equal(0, result.SuccessCount);
        // The items are listed with Sort 3, 2, 1, 4, but the failures come back sorted by Sort:
        // App, Folder, Blank, Printer.
        Assert.Equal(
            new[] { ("App", "应用不存在：" + missingApp), ("Folder", "文件夹不存在：" + missingFolder), ("Blank", "路径/地址不能为空。"), ("Printer", "不支持的启动类型：printer") },
            result.Failures.Select(failure => (failure.ItemName, failure.ErrorMessage)));

        var stopped = await _service.LaunchSceneAsync(scene, new AppSettings { ContinueWhenFailed = false });

        // The same scene with ContinueWhenFailed off stops after App, the lowest-Sort item, fails.
        Assert.Equal("App", Assert.Single(stopped.Failures).ItemName);
    }

    private static async Task WaitUntil(Func<bool> condition)
    {
        // Polls at most 100 times at 100 ms, about 10 seconds, and returns quietly on timeout,
        // leaving the following assertion to fail.
        for (var attempt = 0; attempt < 100 && !condition(); attempt++)
        {
            await Task.Delay(100);
        }
    }
}
