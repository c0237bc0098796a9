/*
 * Checks SceneIconService in three areas. The first is importing image files into the Assets/Icons
 * folder beside the test binaries. The others are saving and deleting a scene's chosen icon, and
 * the fallback used when an icon file is missing.
 */
using OneClickWork.Services;
using Xunit;

namespace OneClickWork.Tests;

public class SceneIconServiceTests
{
    private readonly SceneIconService _service = new();

    [Fact]
    public void ImportIconCopiesUnderAFreeNameAndRefusesOtherFormats()
    {
        var source = Path.Combine(TestEnvironment.NewFolder("upload"), "logo.png");
        File.Copy(Path.Combine(AppContext.BaseDirectory, "Assets", "Icons", "wz.png"), source);
        var imported = new List<SceneIconOption>();
        try
        {
            imported.Add(_service.ImportIcon(source));
            imported.Add(_service.ImportIcon(source));

            // Importing the same logo.png twice yields logo_1.png the second time rather than
            // overwriting the first copy.
            Assert.Equal(new[] { "logo.png", "logo_1.png" }, imported.Select(icon => icon.FileName));
            var iconsFolder = Path.Combine(AppContext.BaseDirectory, "Assets", "Icons");
            Assert.All(imported, icon => Assert.Equal(Path.Combine(iconsFolder, icon.FileName), icon.FullPath));
            Assert.All(imported, icon => Assert.True(File.Exists(icon.FullPath)));
            Assert.Contains("logo_1.png", _service.GetAvailableIcons().Select(icon => icon.FileName));
        }
        finally
        {
            // The copies land in the shared build output folder, so they are deleted even when an
            // assertion fails.
            imported.ForEach(icon => File.Delete(icon.FullPath));
        }

        var text = Path.ChangeExtension(source, ".txt");
        File.WriteAllText(text, "not an image");
        Assert.Throws<InvalidOperationException>(() => _service.ImportIcon(text));
    }

    [Fact]
    public void SceneIconIsSavedAndFallsBackToTheFirstIconOnceDeleted()
    {
        _service.SaveSceneIcon("scene-1", "wz.png");

        // A new instance reads wz.png back, which shows the choice is stored outside the service
        // object.
        Assert.Equal("wz.png", new SceneIconService().GetSceneIconFileName("scene-1"));
        Assert.Equal(Path.Combine(AppContext.BaseDirectory, "Assets", "Icons", "wz.png"), _service.GetSceneIconPath("scene-1"));

        _service.DeleteSceneIcon("scene-1");

        // After deletion the scene gets wjj.png, which the test name describes as the first icon.
        Assert.Equal("wjj.png", _service.GetSceneIconFileName("scene-1"));
    }

    [Fact]
    public void MissingIconResolvesToTheDefaultAppIcon()
    {
        Assert.Equal(Path.Combine(AppContext.BaseDirectory, "Assets", "app.ico"), _service.ResolveIconPath("gone.png"));
    }
}
