/*
 * Checks how LaunchItemDiscoveryService turns a .url or .exe path into a launch item, and which
 * warnings it returns instead of an item. It also checks that a desktop scan keeps apps but
 * filters out uninstallers; the desktop is the temporary one under the HOME that TestEnvironment
 * sets.
 */
using OneClickWork.Services;
using Xunit;

namespace OneClickWork.Tests;

public class LaunchItemDiscoveryServiceTests
{
    private readonly LaunchItemDiscoveryService _service = new();
    private readonly string _iconCache = Path.Combine(TestEnvironment.Root, "icons");

    [Fact]
    public void BuildFromPathMakesWebsiteAndAppItems()
    {
        var folder = TestEnvironment.NewFolder("tools");
        var urlFile = Path.Combine(folder, "Docs.url");
        File.WriteAllText(urlFile, "[InternetShortcut]\r\nURL=example.com/docs\r\n");
        var exe = Path.Combine(folder, "Editor.exe");
        File.WriteAllText(exe, string.Empty);

        var website = _service.BuildFromPath(urlFile, _iconCache, out var urlWarning);
        var app = _service.BuildFromPath(exe, _iconCache, out var exeWarning);

        Assert.Null(urlWarning);
        Assert.Equal(("Docs", "url", "https://example.com/docs"), (website!.Name, website.ItemType, website.Path));
        Assert.Null(exeWarning);
        // An app's working directory is expected to be the folder that holds the executable.
        Assert.Equal(("Editor", "app", exe, folder), (app!.Name, app.ItemType, app.TargetPath, app.WorkingDirectory));
    }

    [Fact]
    public void BuildFromPathWarnsForAMissingOrUnsupportedFile()
    {
        var text = Path.Combine(TestEnvironment.NewFolder("files"), "readme.txt");

        // Before the file is written, the missing-file warning wins; once it exists, the .txt
        // extension produces the unsupported-type warning.
        Assert.Null(_service.BuildFromPath(text, _iconCache, out var missingWarning));
        Assert.Equal("文件不存在。", missingWarning);

        File.WriteAllText(text, "text");
        Assert.Null(_service.BuildFromPath(text, _iconCache, out var unsupportedWarning));
        Assert.Equal("只支持 .lnk、.exe、.url。", unsupportedWarning);
    }

    [Fact]
    public void ScanApplicationsKeepsDesktopAppsAndDropsUninstallers()
    {
        var app = Path.Combine(TestEnvironment.Desktop, "Editor.exe");
        var uninstaller = Path.Combine(TestEnvironment.Desktop, "Uninstall Editor.exe");
        File.WriteAllText(app, string.Empty);
        File.WriteAllText(uninstaller, string.Empty);
        // The desktop folder is shared by the whole run, so the finally block removes both files
        // even if an assertion fails.
        try
        {
            var result = _service.ScanApplications(_iconCache);

            var item = Assert.Single(result.Items);
            Assert.Equal(("Editor", app), (item.Name, item.Path));
        }
        finally
        {
            File.Delete(app);
            File.Delete(uninstaller);
        }
    }
}
