/*
 * Routes application startup according to the command-line arguments. With no scene ID it just
 * opens the main window. With `--silent` it launches the scene with no window and appends every
 * outcome to a log file before shutting down. Otherwise it opens the main window with that scene
 * selected, launches the scene and reports the result in message boxes. Both launch paths load the
 * config, find the scene by ID, require at least one enabled item, and then run the launch.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using OneClickWork.Models;
using OneClickWork.Services;

namespace OneClickWork;

public partial class App : Application
{
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        var launchArguments = ParseLaunchArguments(e.Args);
        // A null ID means `--launch-scene` never appeared; an empty one means the flag was given
        // without a value and is handled further down.
        if (launchArguments.LaunchSceneId == null)
        {
            ShowMainWindow();
            return;
        }

        if (launchArguments.Silent)
        {
            // Silent mode opens no window, so the process ends only through the Shutdown call in
            // the silent path's finally block.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            await LaunchSceneSilentlyAsync(launchArguments.LaunchSceneId);
            return;
        }

        await LaunchSceneFromArgumentAsync(launchArguments.LaunchSceneId);
    }

    /// <summary>
    /// Every message here is owned by the main window when one exists. Config load failure is the
    /// only case that shuts down without opening a window.
    /// </summary>
    private async Task LaunchSceneFromArgumentAsync(string sceneId)
    {
        if (string.IsNullOrWhiteSpace(sceneId))
        {
            ShowMessage(ShowMainWindow(), "启动参数缺少场景ID。", "提示", MessageBoxImage.Warning);
            return;
        }

        var configService = new ConfigService();
        AppConfig config;
        try
        {
            config = configService.LoadConfig();
        }
        catch (Exception ex)
        {
            ShowMessage(null, $"读取配置失败：{ex.Message}", "启动失败", MessageBoxImage.Error);
            Shutdown();
            return;
        }

        var scene = config.Scenes?.FirstOrDefault(item => item.Id == sceneId);
        if (scene == null)
        {
            // An unknown ID still opens the main window, but without a preselected scene.
            ShowMessage(ShowMainWindow(), "场景不存在或已被删除", "提示", MessageBoxImage.Warning);
            return;
        }

        // A null return means the window failed to open; ShowMainWindow has already reported this
        // and shut down.
        var mainWindow = ShowMainWindow(sceneId);
        if (mainWindow == null)
        {
            return;
        }

        // A scene counts as launchable only if at least one item is enabled. For example, two
        // items that are both disabled stop here.
        if (scene.Items == null || scene.Items.Count == 0 || scene.Items.All(item => !item.Enabled))
        {
            ShowMessage(mainWindow, "当前场景没有可启动项", "提示", MessageBoxImage.Information);
            return;
        }

        try
        {
            var launchService = new LaunchService();
            // Missing settings fall back to a default AppSettings rather than failing.
            var result = await launchService.LaunchSceneAsync(scene, config.Settings ?? new AppSettings());
            ShowMessage(mainWindow, OneClickWork.MainWindow.BuildLaunchResultMessage(result), "启动完成", MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            ShowMessage(mainWindow, $"启动场景失败：{ex.Message}", "启动失败", MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Mirrors LaunchSceneFromArgumentAsync, but every outcome goes to the log. The finally block
    /// ends the process on every path, including early returns and exceptions.
    /// </summary>
    private async Task LaunchSceneSilentlyAsync(string sceneId)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(sceneId))
            {
                WriteLaunchLog("启动参数缺少场景ID。");
                return;
            }

            var configService = new ConfigService();
            AppConfig config;
            try
            {
                config = configService.LoadConfig();
            }
            catch (Exception ex)
            {
                WriteLaunchLog($"读取配置失败：{ex.Message}");
                return;
            }

            var scene = config.Scenes?.FirstOrDefault(item => item.Id == sceneId);
            if (scene == null)
            {
                WriteLaunchLog($"场景不存在或已被删除：{sceneId}");
                return;
            }

            if (scene.Items == null || scene.Items.Count == 0 || scene.Items.All(item => !item.Enabled))
            {
                WriteLaunchLog($"当前场景没有可启动项：{scene.Name} ({scene.Id})");
                return;
            }

            var launchService = new LaunchService();
            var result = await launchService.LaunchSceneAsync(scene, config.Settings ?? new AppSettings());
            WriteLaunchLog(BuildSilentLaunchResultMessage(scene, result));
        }
        catch (Exception ex)
        {
            WriteLaunchLog($"启动场景失败：{ex.Message}");
        }
        finally
        {
            Shutdown();
        }
    }

    /// <summary>
    /// Registers the window as Application.MainWindow before showing it. On failure it reports the
    /// error, shuts down and returns null.
    /// </summary>
    private MainWindow? ShowMainWindow(string? initialSceneId = null)
    {
        try
        {
            var window = new MainWindow(initialSceneId);
            MainWindow = window;
            window.Show();
            return window;
        }
        catch (Exception ex)
        {
            ShowMessage(null, $"打开主窗口失败：{ex.Message}", "启动失败", MessageBoxImage.Error);
            Shutdown();
            return null;
        }
    }

    /// <summary>
    /// Flags match case-insensitively and can appear in any order; if `--launch-scene` repeats, the
    /// last one wins. For example, `--launch-scene work --silent` gives ID "work" with Silent true.
    /// </summary>
    private static LaunchArguments ParseLaunchArguments(string[] args)
    {
        var result = new LaunchArguments();
        for (var index = 0; index < args.Length; index++)
        {
            if (string.Equals(args[index], "--silent", StringComparison.OrdinalIgnoreCase))
            {
                result.Silent = true;
                continue;
            }

            if (string.Equals(args[index], "--launch-scene", StringComparison.OrdinalIgnoreCase))
            {
                // The following argument is taken as the ID even if it is itself a flag:
                // `--launch-scene --silent` yields ID "--silent" and still sets Silent on the next
                // iteration.
                result.LaunchSceneId = index + 1 < args.Length ? args[index + 1] : string.Empty;
            }
        }

        return result;
    }

    /// <summary>
    /// One summary line is followed by one line per failure.
    /// </summary>
    private static string BuildSilentLaunchResultMessage(LaunchScene scene, LaunchResult result)
    {
        var builder = new StringBuilder();
        builder.AppendLine($"启动完成：{scene.Name} ({scene.Id})，成功 {result.SuccessCount} 个，失败 {result.Failures.Count} 个。");
        foreach (var failure in result.Failures)
        {
            builder.AppendLine($"启动项失败：{failure.ItemName}：{failure.ErrorMessage}");
        }

        // TrimEnd removes the final newline, because WriteLaunchLog adds its own.
        return builder.ToString().TrimEnd();
    }

    private static string GetLaunchLogPath()
    {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "OneClickWork", "logs", "launch.log");
    }

    /// <summary>
    /// Creates the log directory when it is missing and appends one UTF-8 line per call.
    /// </summary>
    private static void WriteLaunchLog(string message)
    {
        try
        {
            var logPath = GetLaunchLogPath();
            var directory = Path.GetDirectoryName(logPath);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // The "O" round-trip format writes the local time with its UTC offset.
            var timestamp = DateTime.Now.ToString("O");
            File.AppendAllText(logPath, $"[{timestamp}] {message}{Environment.NewLine}", Encoding.UTF8);
        }
        catch
        {
            // Silent-mode logging should never block shutdown.
        }
    }

    /// <summary>
    /// With a null owner the message box is shown unowned, which is used when no window exists or
    /// opening it failed.
    /// </summary>
    private static void ShowMessage(Window? owner, string message, string caption, MessageBoxImage image)
    {
        if (owner == null)
        {
            MessageBox.Show(message, caption, MessageBoxButton.OK, image);
            return;
        }

        MessageBox.Show(owner, message, caption, MessageBoxButton.OK, image);
    }

    private sealed class LaunchArguments
    {
        public string? LaunchSceneId { get; set; }
        public bool Silent { get; set; }
    }
}
