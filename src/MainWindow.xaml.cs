/*
 * Manages a saved set of scenes, each holding an ordered list of launch items, and lets the user
 * create, edit and delete scenes and items, toggle items, make a desktop shortcut and launch a
 * scene. Edits change the in-memory config object, save the whole config through the config
 * service, then rebind the lists through RefreshSceneList or UpdateCurrentScene. _currentScene is
 * the scene shown on the right, and the settings record the last selected and default scene ids
 * that decide the first selection on the next start. Launching runs asynchronously, and
 * _isLaunching keeps the start button disabled while a run is in progress.
 */
using Microsoft.Win32;
using OneClickWork.Models;
using OneClickWork.Services;
using OneClickWork.Views;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;

namespace OneClickWork
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Folder and URL items always show one of these icons, resolved through the scene icon
        /// service, and their own IconPath is ignored.
        /// </summary>
        private const string FolderIconFileName = "wjj.png";
        private const string WebsiteIconFileName = "wz.png";
        private readonly ConfigService _configService = new();
        private readonly LaunchService _launchService = new();
        private readonly ShortcutService _shortcutService = new();
        private readonly SceneIconService _sceneIconService = new();
        /// <summary>
        /// Scene id requested by the caller. It outranks the saved settings when the first scene is
        /// chosen, but only if a scene with that id exists.
        /// </summary>
        private readonly string? _initialSceneId;
        /// <summary>
        /// Set in the constructor through LoadHomeConfig. GetScenes and GetSettings also load it if
        /// it is still null.
        /// </summary>
        private AppConfig _config = null!;
        private LaunchScene? _currentScene;
        /// <summary>
        /// True while StartSceneButton_Click awaits a launch. UpdateCurrentScene reads it so that
        /// switching scenes during a run does not re-enable the start button.
        /// </summary>
        private bool _isLaunching;

        public MainWindow()
            : this(null)
        {
        }

        /// <summary>
        /// The id is stored before LoadHomeConfig reads it. InitializeComponent must run first
        /// because loading fills the named controls.
        /// </summary>
        public MainWindow(string? initialSceneId)
        {
            _initialSceneId = initialSceneId;
            InitializeComponent();
            LoadHomeConfig();
        }

        private void LoadHomeConfig()
        {
            _config = _configService.LoadConfig();
            var scenes = GetScenes();
            var initialScene = GetInitialScene(_config, scenes, _initialSceneId);
            RefreshSceneList(initialScene);
        }

        /// <summary>
        /// Tries four choices in order: the requested id, the last selected id, the default id,
        /// then the first scene. For example, if the requested "x" is missing and the last selected
        /// "b" exists, scene b is returned. Ids are matched by exact equality, and null is returned
        /// only for an empty list.
        /// </summary>
        private static LaunchScene? GetInitialScene(AppConfig config, List<LaunchScene> scenes, string? initialSceneId)
        {
            if (scenes.Count == 0)
            {
                return null;
            }

            if (!string.IsNullOrWhiteSpace(initialSceneId))
            {
                var targetScene = scenes.FirstOrDefault(scene => scene.Id == initialSceneId);
                if (targetScene is not null)
                {
                    return targetScene;
                }
            }

            // Null settings become an empty id, so this step is skipped.
            var lastSelectedSceneId = config.Settings?.LastSelectedSceneId ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(lastSelectedSceneId))
            {
                var lastScene = scenes.FirstOrDefault(scene => scene.Id == lastSelectedSceneId);
                if (lastScene is not null)
                {
                    return lastScene;
                }
            }

            var defaultSceneId = config.Settings?.DefaultSceneId ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(defaultSceneId))
            {
                var defaultScene = scenes.FirstOrDefault(scene => scene.Id == defaultSceneId);
                if (defaultScene is not null)
                {
                    return defaultScene;
                }
            }

            return scenes[0];
        }

        /// <summary>
        /// Selections made in code by RefreshSceneList also arrive here, so the chosen scene is
        /// written to settings and the config is saved again. Clearing ItemsSource makes the
        /// selection null, and the type check ignores it.
        /// </summary>
        private void SceneListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (SceneListBox.SelectedItem is SceneListItem item)
            {
                UpdateCurrentScene(item.Scene);
                GetSettings().LastSelectedSceneId = item.Scene.Id;
                SaveConfig();
            }
        }

        /// <summary>
        /// Row bound in the scene list. It pairs a scene with an icon path that is resolved once,
        /// each time the list is rebuilt.
        /// </summary>
        private sealed class SceneListItem
        {
            public SceneListItem(LaunchScene scene, string iconPath)
            {
                Scene = scene;
                IconPath = iconPath;
            }

            public LaunchScene Scene { get; }
            public string Name => Scene.Name;
            public string IconPath { get; }
        }

        /// <summary>
        /// Row bound in the launch item list. Its values read through to the wrapped item, and
        /// TypeText maps the item's type to a display label.
        /// </summary>
        private sealed class LaunchItemListItem
        {
            public LaunchItemListItem(LaunchItem item, string iconPath)
            {
                Item = item;
                IconPath = iconPath;
            }

            public LaunchItem Item { get; }
            public string Name => Item.Name;
            public string Path => Item.Path;
            public string TypeText => GetLaunchItemDisplayType(Item);
            public int DelaySeconds => Item.DelaySeconds;
            public bool Enabled => Item.Enabled;
            public string IconPath { get; }
        }

        /// <summary>
        /// With a null scene, the edit, add, start and shortcut buttons are disabled and an
        /// empty-state prompt is shown. Otherwise the wrapped items are bound, the start button is
        /// enabled only when no launch is running, and the empty panel appears if the scene has no
        /// items.
        /// </summary>
        private void UpdateCurrentScene(LaunchScene? scene)
        {
            _currentScene = scene;
            if (scene is null)
            {
                CurrentSceneNameTextBlock.Text = "请先新建场景";
                EditSceneButton.IsEnabled = false;
                AddLaunchItemButton.IsEnabled = false;
                StartSceneButton.IsEnabled = false;
                CreateShortcutButton.IsEnabled = false;
                LaunchItemsList.ItemsSource = null;
                LaunchItemsScrollViewer.Visibility = Visibility.Collapsed;
                EmptyStateTitleTextBlock.Text = "请先新建场景";
                EmptyStateDescriptionTextBlock.Text = "左侧点击新建场景后添加启动项";
                EmptyStatePanel.Visibility = Visibility.Visible;
                return;
            }

            CurrentSceneNameTextBlock.Text = scene.Name;
            EditSceneButton.IsEnabled = true;
            AddLaunchItemButton.IsEnabled = true;
            StartSceneButton.IsEnabled = !_isLaunching;
            CreateShortcutButton.IsEnabled = true;
            // A local empty list is used rather than being assigned to the scene, so displaying a
            // scene never changes it.
            var launchItems = scene.Items ?? new List<LaunchItem>();
            var displayItems = launchItems
                .Select(item => new LaunchItemListItem(item, GetLaunchItemDisplayIconPath(item)))
                .ToList();
            LaunchItemsList.ItemsSource = null;
            LaunchItemsList.ItemsSource = displayItems;
            if (launchItems.Count == 0)
            {
                LaunchItemsScrollViewer.Visibility = Visibility.Collapsed;
                EmptyStateTitleTextBlock.Text = "暂无启动项";
                EmptyStateDescriptionTextBlock.Text = "点击下方按钮添加启动项";
                EmptyStatePanel.Visibility = Visibility.Visible;
            }
            else
            {
                LaunchItemsScrollViewer.Visibility = Visibility.Visible;
                EmptyStatePanel.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Cancelling the dialog, or getting no result, leaves the config untouched. A new scene
        /// becomes both the default and the last selected scene, and its icon is stored under its
        /// id.
        /// </summary>
        private void CreateSceneButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new SceneDialog
            {
                Owner = this
            };
            if (dialog.ShowDialog() != true || dialog.ResultScene is null)
            {
                return;
            }

            GetScenes().Add(dialog.ResultScene);
            _sceneIconService.SaveSceneIcon(dialog.ResultScene.Id, dialog.ResultIconFileName);
            var settings = GetSettings();
            settings.DefaultSceneId = dialog.ResultScene.Id;
            settings.LastSelectedSceneId = dialog.ResultScene.Id;
            SaveConfig();
            RefreshSceneList(dialog.ResultScene);
        }

        /// <summary>
        /// A delete request from the dialog is handled before the edited result, so the returned
        /// scene is ignored in that case.
        /// </summary>
        private void EditSceneButton_Click(object sender, RoutedEventArgs e)
        {
            if (_currentScene is null)
            {
                return;
            }

            var scene = _currentScene;
            var currentIconFileName = _sceneIconService.GetSceneIconFileName(scene.Id);
            var dialog = new SceneDialog(scene, currentIconFileName)
            {
                Owner = this
            };
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            if (dialog.DeleteRequested)
            {
                DeleteScene(scene);
                return;
            }

            if (dialog.ResultScene is null)
            {
                return;
            }

            var scenes = GetScenes();
            // Replacing the scene at its found index keeps its position in the scene list.
            var sceneIndex = scenes.FindIndex(item => item.Id == scene.Id);
            if (sceneIndex >= 0)
            {
                scenes[sceneIndex] = dialog.ResultScene;
            }

            _sceneIconService.SaveSceneIcon(dialog.ResultScene.Id, dialog.ResultIconFileName);
            GetSettings().LastSelectedSceneId = dialog.ResultScene.Id;
            SaveConfig();
            RefreshSceneList(dialog.ResultScene);
        }

        /// <summary>
        /// Removes the scene by reference and deletes its icon. The replacement selection is the
        /// remaining scene with the current scene's id, and when none matches it is the first
        /// scene. For example, deleting current B from A,B,C selects A. The default id moves only
        /// if it pointed at the deleted scene.
        /// </summary>
        private void DeleteScene(LaunchScene scene)
        {
            var scenes = GetScenes();
            scenes.Remove(scene);
            _sceneIconService.DeleteSceneIcon(scene.Id);
            var settings = GetSettings();
            LaunchScene? nextScene = null;

            // With no scenes left, both ids are cleared and RefreshSceneList(null) shows the empty
            // state.
            if (scenes.Count == 0)
            {
                settings.DefaultSceneId = string.Empty;
                settings.LastSelectedSceneId = string.Empty;
            }
            else
            {
                nextScene = _currentScene is not null
                    ? scenes.FirstOrDefault(item => item.Id == _currentScene.Id)
                    : null;
                nextScene ??= scenes[0];
                if (settings.DefaultSceneId == scene.Id)
                {
                    settings.DefaultSceneId = nextScene.Id;
                }

                settings.LastSelectedSceneId = nextScene.Id;
            }

            SaveConfig();
            RefreshSceneList(nextScene);
        }

        /// <summary>
        /// The dialog can return several items or a single one, and the list takes priority. If
        /// neither holds anything, nothing is saved.
        /// </summary>
        private void AddLaunchItemButton_Click(object sender, RoutedEventArgs e)
        {
            if (_currentScene is null)
            {
                return;
            }

            var dialog = new LaunchItemDialog
            {
                Owner = this
            };
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            var launchItems = dialog.ResultLaunchItems.Count > 0
                ? dialog.ResultLaunchItems
                : dialog.ResultLaunchItem is null
                    ? new List<LaunchItem>()
                    : new List<LaunchItem> { dialog.ResultLaunchItem };
            if (launchItems.Count == 0)
            {
                return;
            }

            // GetLaunchItems stores a new list on the scene when Items is null, so the added items
            // persist.
            var sceneLaunchItems = GetLaunchItems(_currentScene);
            // New items continue after the highest existing Sort. For example, existing sorts 1
            // and 4 give the new items 5 and 6, and an empty scene starts at 1.
            var sort = sceneLaunchItems.Count == 0 ? 1 : sceneLaunchItems.Max(launchItem => launchItem.Sort) + 1;
            foreach (var launchItem in launchItems)
            {
                launchItem.Sort = sort;
                sort++;
                sceneLaunchItems.Add(launchItem);
            }

            TouchScene(_currentScene);
            GetSettings().LastSelectedSceneId = _currentScene.Id;
            SaveConfig();
            UpdateCurrentScene(_currentScene);
        }

        /// <summary>
        /// The clicked button's DataContext is the row wrapper, and GetLaunchItemFromDataContext
        /// unwraps it to the stored item.
        /// </summary>
        private void EditLaunchItemButton_Click(object sender, RoutedEventArgs e)
        {
            if (_currentScene is null || sender is not Button button)
            {
                return;
            }

            var sourceItem = GetLaunchItemFromDataContext(button.DataContext);
            if (sourceItem is null)
            {
                return;
            }

            var dialog = new LaunchItemDialog(sourceItem)
            {
                Owner = this
            };
            if (dialog.ShowDialog() != true || dialog.ResultLaunchItem is null)
            {
                return;
            }

            var sceneLaunchItems = GetLaunchItems(_currentScene);
            // The item is found by Id first and by reference second. If neither finds it, the edit
            // is dropped without saving.
            var itemIndex = sceneLaunchItems.FindIndex(item => item.Id == sourceItem.Id);
            if (itemIndex < 0)
            {
                itemIndex = sceneLaunchItems.IndexOf(sourceItem);
            }

            if (itemIndex < 0)
            {
                return;
            }

            // Copying the old Sort keeps the edited item at the same position in the order.
            dialog.ResultLaunchItem.Sort = sourceItem.Sort;
            sceneLaunchItems[itemIndex] = dialog.ResultLaunchItem;
            TouchScene(_currentScene);
            SaveConfig();
            UpdateCurrentScene(_currentScene);
        }

        /// <summary>
        /// Asks for Yes/No confirmation, then removes the item from the scene's list by reference.
        /// </summary>
        private void DeleteLaunchItemButton_Click(object sender, RoutedEventArgs e)
        {
            if (_currentScene is null || sender is not Button button)
            {
                return;
            }

            var item = GetLaunchItemFromDataContext(button.DataContext);
            if (item is null)
            {
                return;
            }

            var result = MessageBox.Show(
                this,
                $"确认删除启动项“{item.Name}”吗？",
                "删除启动项",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            if (result != MessageBoxResult.Yes)
            {
                return;
            }

            GetLaunchItems(_currentScene).Remove(item);
            TouchScene(_currentScene);
            SaveConfig();
            UpdateCurrentScene(_currentScene);
        }

        private void LaunchItemEnabledCheckBox_Click(object sender, RoutedEventArgs e)
        {
            if (_currentScene is null || sender is not CheckBox checkBox)
            {
                return;
            }

            var launchItem = GetLaunchItemFromDataContext(checkBox.DataContext);
            if (launchItem is null)
            {
                return;
            }

            // An indeterminate (null) checkbox state counts as disabled. The list is not rebound
            // because the checkbox already shows the new state.
            launchItem.Enabled = checkBox.IsChecked == true;
            TouchScene(_currentScene);
            SaveConfig();
        }

        /// <summary>
        /// Uses the scene's stored icon. Any exception from building the shortcut is shown as an
        /// error message instead of being thrown.
        /// </summary>
        private void CreateShortcutButton_Click(object sender, RoutedEventArgs e)
        {
            if (_currentScene is null)
            {
                return;
            }

            try
            {
                var iconPath = _sceneIconService.GetSceneIconPath(_currentScene.Id);
                _shortcutService.CreateSceneShortcut(_currentScene, iconPath);
                MessageBox.Show(this, "桌面快捷方式已生成", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (System.Exception ex)
            {
                MessageBox.Show(this, ex.Message, "生成快捷方式失败", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void AboutButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new AboutDialog
            {
                Owner = this
            };
            dialog.ShowDialog();
        }

        /// <summary>
        /// Shows a fixed contact message and changes no state.
        /// </summary>
        private void FeedbackButton_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show(
                this,
                "微信：example_wechat\n邮箱：feedback@example.com\n\n有任何问题可以联系我，有需求，我也可以免费帮忙开发。",
                "反馈",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        /// <summary>
        /// Refuses to start when there is no scene or no item is enabled. The button's original
        /// content is kept so it can be restored afterward.
        /// </summary>
        private async void StartSceneButton_Click(object sender, RoutedEventArgs e)
        {
            if (_currentScene is null || !GetLaunchItems(_currentScene).Any(item => item.Enabled))
            {
                MessageBox.Show(this, "当前场景没有可启动项", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var originalContent = StartSceneButton.Content;
            StartSceneButton.Content = "启动中...";
            StartSceneButton.IsEnabled = false;
            _isLaunching = true;
            // If LaunchSceneAsync throws, finally still restores the button and clears
            // _isLaunching, but no result message is shown.
            try
            {
                var result = await _launchService.LaunchSceneAsync(_currentScene, GetSettings());
                MessageBox.Show(this, BuildLaunchResultMessage(result), "启动完成", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            finally
            {
                _isLaunching = false;
                StartSceneButton.Content = originalContent;
                // The button is re-enabled only if a scene is still selected when the await
                // finishes.
                StartSceneButton.IsEnabled = _currentScene is not null;
            }
        }

        /// <summary>
        /// Any null collection is created and assigned back to the config, so items added to the
        /// returned list are saved with it. GetSettings follows the same pattern.
        /// </summary>
        private List<LaunchScene> GetScenes()
        {
            _config ??= _configService.LoadConfig();
            return _config.Scenes ??= new List<LaunchScene>();
        }

        private AppSettings GetSettings()
        {
            _config ??= _configService.LoadConfig();
            return _config.Settings ??= new AppSettings();
        }

        /// <summary>
        /// Assigns a new list to the scene when Items is null, so callers can add to the returned
        /// list and have the change persist.
        /// </summary>
        private static List<LaunchItem> GetLaunchItems(LaunchScene scene)
        {
            return scene.Items ??= new List<LaunchItem>();
        }

        /// <summary>
        /// Rebuilds the scene rows with fresh icon paths and reselects by id, because the rows are
        /// new objects. Setting SelectedItem also raises SelectionChanged, while the direct
        /// UpdateCurrentScene call covers a null selection.
        /// </summary>
        private void RefreshSceneList(LaunchScene? selectedScene)
        {
            var scenes = GetScenes()
                .Select(scene => new SceneListItem(scene, _sceneIconService.GetSceneIconPath(scene.Id)))
                .ToList();
            SceneListBox.ItemsSource = null;
            SceneListBox.ItemsSource = scenes;
            var selectedItem = selectedScene is null
                ? null
                : scenes.FirstOrDefault(item => item.Scene.Id == selectedScene.Id);
            SceneListBox.SelectedItem = selectedItem;
            UpdateCurrentScene(selectedItem?.Scene);
        }

        private void SaveConfig()
        {
            // The null check guards the save when the config was never loaded.
            if (_config is not null)
            {
                _configService.SaveConfig(_config);
            }
        }

        private static void TouchScene(LaunchScene scene)
        {
            // The "O" format writes a round-trip ISO 8601 local timestamp that includes the UTC
            // offset.
            scene.UpdatedAt = System.DateTime.Now.ToString("O");
        }

        /// <summary>
        /// Folder and URL items get fixed icons. App and file items use their own IconPath only if
        /// that file exists, and otherwise fall back to the default app icon.
        /// </summary>
        private string GetLaunchItemDisplayIconPath(LaunchItem item)
        {
            var itemType = NormalizeLaunchItemType(item);
            if (itemType == "folder")
            {
                return _sceneIconService.ResolveIconPath(FolderIconFileName);
            }

            if (itemType == "url")
            {
                return _sceneIconService.ResolveIconPath(WebsiteIconFileName);
            }

            if (!string.IsNullOrWhiteSpace(item.IconPath) && File.Exists(item.IconPath))
            {
                return item.IconPath;
            }

            return _sceneIconService.GetDefaultAppIconPath();
        }

        private static string GetLaunchItemDisplayType(LaunchItem item)
        {
            return NormalizeLaunchItemType(item) switch
            {
                "folder" => "文件夹",
                "file" => "文件",
                "url" => "网址",
                _ => "应用"
            };
        }

        /// <summary>
        /// Checks ItemType before Type, trimming each value and ignoring case, and accepts either
        /// English or Chinese labels. For example, an empty ItemType and a Type of " URL " give
        /// "url". Unknown or missing values fall through to "app".
        /// </summary>
        private static string NormalizeLaunchItemType(LaunchItem item)
        {
            foreach (var value in new[] { item.ItemType, item.Type })
            {
                var normalized = (value ?? string.Empty).Trim().ToLowerInvariant() switch
                {
                    "app" or "应用" or "应用程序" => "app",
                    "folder" or "文件夹" => "folder",
                    "file" or "文件" => "file",
                    "url" or "网址" => "url",
                    _ => string.Empty
                };
                if (!string.IsNullOrWhiteSpace(normalized))
                {
                    return normalized;
                }
            }

            return "app";
        }

        /// <summary>
        /// Accepts either a bare LaunchItem or a list row that wraps one. Any other DataContext
        /// gives null, and callers then do nothing.
        /// </summary>
        private static LaunchItem? GetLaunchItemFromDataContext(object dataContext)
        {
            return dataContext switch
            {
                LaunchItem item => item,
                LaunchItemListItem item => item.Item,
                _ => null
            };
        }

        /// <summary>
        /// Always starts with a one-line count of successes and failures. Only when there are
        /// failures does it add a blank line, a header and one "- name：error" line per failure, so
        /// 3 successes and 1 failure gives four lines.
        /// </summary>
        public static string BuildLaunchResultMessage(LaunchResult result)
        {
            var builder = new StringBuilder();
            builder.Append($"启动完成：成功 {result.SuccessCount} 个，失败 {result.Failures.Count} 个。");
            if (result.Failures.Count == 0)
            {
                return builder.ToString();
            }

            builder.AppendLine();
            builder.AppendLine();
            builder.AppendLine("失败项：");
            foreach (var item in result.Failures)
            {
                builder.AppendLine($"- {item.ItemName}：{item.ErrorMessage}");
            }

            return builder.ToString();
        }
    }
}
