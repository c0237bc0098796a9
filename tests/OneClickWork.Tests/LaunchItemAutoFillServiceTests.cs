/*
 * Checks the display names BuildFromSelectedPath derives for a website, a folder and a file.
 */
using OneClickWork.Services;
using Xunit;

namespace OneClickWork.Tests;

public class LaunchItemAutoFillServiceTests
{
    private readonly string _iconCache = Path.Combine(TestEnvironment.Root, "icons");

    [Fact]
    public void NamesComeFromTheHostTheFolderOrTheFileName()
    {
        var folder = TestEnvironment.NewFolder("周报");
        var file = Path.Combine(folder, "plan.final.xlsx");
        File.WriteAllText(file, string.Empty);

        var website = LaunchItemAutoFillService.BuildFromSelectedPath("网址", " https://www.example.com/a ", _iconCache);

        Assert.Equal(("example.com", "https://www.example.com/a"), (website.Name, website.Path));
        Assert.Equal("周报", LaunchItemAutoFillService.BuildFromSelectedPath("folder", folder, _iconCache).Name);
        Assert.Equal("plan.final", LaunchItemAutoFillService.BuildFromSelectedPath("file", file, _iconCache).Name);
    }
}
