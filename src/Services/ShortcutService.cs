/*
 * Creates a desktop shortcut that reruns the current executable with a scene's id, so the scene
 * can be launched with one click. CreateSceneShortcut resolves the executable and desktop paths
 * and chooses an icon. It then drives the WScript.Shell COM object through late binding to write
 * the .lnk file and releases both COM objects afterwards. A scene image that is not an .ico is
 * first converted into a cached .ico file under the application data folder.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using OneClickWork.Models;

namespace OneClickWork.Services;

public class ShortcutService
{
    private static readonly HashSet<char> InvalidFileNameChars = new(Path.GetInvalidFileNameChars());

    public string GetCurrentExePath()
    {
        // Environment.ProcessPath is tried first and the main module's file name second; the
        // method throws when neither names an existing file.
        var path = Environment.ProcessPath;
        if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
        {
            return path;
        }

        var mainModulePath = System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
        if (!string.IsNullOrWhiteSpace(mainModulePath) && File.Exists(mainModulePath))
        {
            return mainModulePath;
        }

        throw new InvalidOperationException("无法获取当前程序路径。");
    }

    public string GetDesktopPath()
    {
        var desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        if (string.IsNullOrWhiteSpace(desktopPath))
        {
            throw new InvalidOperationException("无法获取当前用户桌面路径。");
        }

        Directory.CreateDirectory(desktopPath);
        return desktopPath;
    }

    public string CreateSceneShortcut(LaunchScene scene, string? iconPath = null)
    {
        if (string.IsNullOrWhiteSpace(scene.Id))
        {
            throw new InvalidOperationException("场景ID不能为空。");
        }

        var exePath = GetCurrentExePath();
        var desktopPath = GetDesktopPath();
        // The file name comes from the scene name and falls back to the Id when the name is blank
        // or becomes empty after trimming spaces and trailing dots. Scenes whose names clean to
        // the same text therefore share one shortcut path.
        var shortcutName = "一键开工 - " + SanitizeFileName(scene.Name, scene.Id) + ".lnk";
        var shortcutPath = Path.Combine(desktopPath, shortcutName);
        var shortcutIconPath = GetShortcutIconPath(scene, iconPath, exePath);

        object? shell = null;
        object? shortcut = null;
        try
        {
            var shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType is null)
            {
                throw new InvalidOperationException("无法创建快捷方式：WScript.Shell 不可用。");
            }

            shell = Activator.CreateInstance(shellType)
                ?? throw new InvalidOperationException("无法创建快捷方式：WScript.Shell 初始化失败。");

            dynamic dynamicShell = shell;
            // The shortcut object is only configured in memory; the .lnk file is written when Save
            // is called.
            shortcut = dynamicShell.CreateShortcut(shortcutPath);
            dynamic dynamicShortcut = shortcut;
            dynamicShortcut.TargetPath = exePath;
            // Opening the shortcut passes the scene Id and the silent flag to the executable.
            dynamicShortcut.Arguments = "--launch-scene " + scene.Id + " --silent";
            dynamicShortcut.WorkingDirectory = Path.GetDirectoryName(exePath) ?? string.Empty;
            dynamicShortcut.IconLocation = shortcutIconPath;
            dynamicShortcut.Description = "启动场景：" + scene.Name;
            dynamicShortcut.Save();
        }
        finally
        {
            // Runs even when a property assignment or Save throws, and releases the shortcut
            // before the shell that created it.
            ReleaseComObject(shortcut);
            ReleaseComObject(shell);
        }

        return shortcutPath;
    }

    private static string GetShortcutIconPath(LaunchScene scene, string? iconPath, string fallbackIconPath)
    {
        if (string.IsNullOrWhiteSpace(iconPath) || !File.Exists(iconPath))
        {
            return fallbackIconPath;
        }

        if (string.Equals(Path.GetExtension(iconPath), ".ico", StringComparison.OrdinalIgnoreCase))
        {
            return iconPath;
        }

        var cacheDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "OneClickWork",
            "shortcut-icons");
        Directory.CreateDirectory(cacheDirectory);

        // The cache file is named after the scene Id, so each conversion overwrites that scene's
        // previous .ico.
        var cachePath = Path.Combine(cacheDirectory, SanitizeFileName(scene.Id, "scene") + ".ico");
        CreateIcoFromImage(iconPath, cachePath);
        return cachePath;
    }

    private static void CreateIcoFromImage(string sourcePath, string targetPath)
    {
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        // OnLoad reads the whole image during EndInit, so the source file is not held open
        // afterwards; Freeze makes the bitmap read-only.
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.UriSource = new Uri(sourcePath, UriKind.Absolute);
        bitmap.EndInit();
        bitmap.Freeze();

        BitmapSource source = bitmap;
        // Images are only scaled down, keeping the aspect ratio. A 512 by 256 image gives scale
        // 0.5 and a 256 by 128 result, while a 64 by 64 image stays as it is.
        var scale = Math.Min(256d / source.PixelWidth, 256d / source.PixelHeight);
        if (scale < 1)
        {
            var transformed = new TransformedBitmap(source, new ScaleTransform(scale, scale));
            transformed.Freeze();
            source = transformed;
        }

        // Converting to 32-bit premultiplied BGRA before PNG encoding gives the embedded image an
        // alpha channel whatever the source format.
        var converted = new FormatConvertedBitmap(source, PixelFormats.Pbgra32, null, 0);
        converted.Freeze();

        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(converted));

        using var ms = new MemoryStream();
        encoder.Save(ms);
        var pngBytes = ms.ToArray();
        var width = Math.Min(256, converted.PixelWidth);
        var height = Math.Min(256, converted.PixelHeight);

        // The file holds a small header and one directory entry followed by the complete PNG data,
        // and File.Create replaces any existing file.
        using var fs = File.Create(targetPath);
        using var writer = new BinaryWriter(fs);
        writer.Write((short)0);
        writer.Write((short)1);
        writer.Write((short)1);
        writer.Write((byte)(width >= 256 ? 0 : width));
        writer.Write((byte)(height >= 256 ? 0 : height));
        writer.Write((byte)0);
        writer.Write((byte)0);
        writer.Write((short)1);
        writer.Write((short)32);
        writer.Write(pngBytes.Length);
        writer.Write(22);
        writer.Write(pngBytes);
    }

    private static string SanitizeFileName(string fileName, string fallback)
    {
        // Blank input uses the fallback, and a cleaned result that is blank, such as from a name
        // of "...", returns the fallback too.
        var chars = (string.IsNullOrWhiteSpace(fileName) ? fallback : fileName).Trim().ToCharArray();
        for (var index = 0; index < chars.Length; index++)
        {
            if (InvalidFileNameChars.Contains(chars[index]))
            {
                chars[index] = '_';
            }
        }

        var sanitized = new string(chars).Trim().TrimEnd('.');
        return string.IsNullOrWhiteSpace(sanitized) ? fallback : sanitized;
    }

    private static void ReleaseComObject(object? instance)
    {
        // FinalReleaseComObject drops every runtime reference to the COM object at once; null or
        // non-COM values are ignored.
        if (instance is not null && Marshal.IsComObject(instance))
        {
            Marshal.FinalReleaseComObject(instance);
        }
    }
}
