/*
 * Modal window for creating or editing a scene and choosing its icon. The caller passes an
 * existing scene to edit, which also shows the delete button, or null to create one. When the
 * dialog closes with DialogResult true, either DeleteRequested is set, or ResultScene and
 * ResultIconFileName hold the saved values. Uploading an icon imports the file through the icon
 * service and reloads the list with the new icon selected.
 */
using System.Windows;
using OneClickWork.Models;
using OneClickWork.Services;

namespace OneClickWork.Views;

public partial class SceneDialog : Window
{
    /// <summary>
    /// Null in create mode; in edit mode it supplies the id, items and creation time to the result
    /// and the name shown in the delete prompt.
    /// </summary>
    private readonly LaunchScene? _sourceScene;
    private readonly SceneIconService _sceneIconService = new();

    public LaunchScene? ResultScene { get; private set; }

    public string ResultIconFileName { get; private set; } = string.Empty;

    public bool DeleteRequested { get; private set; }

    public SceneDialog()
        : this(null, null)
    {
    }

    public SceneDialog(LaunchScene? scene)
        : this(scene, null)
    {
    }

    public SceneDialog(LaunchScene? scene, string? selectedIconFileName)
    {
        InitializeComponent();
        _sourceScene = scene;
        // Runs before the null check, so icons load and get a selection in both modes.
        LoadIcons(selectedIconFileName);

        if (scene is null)
        {
            return;
        }

        // Only edit mode changes the title, fills the fields and shows the delete button.
        Title = "编辑场景";
        SceneNameTextBox.Text = scene.Name;
        SceneDescriptionTextBox.Text = scene.Description;
        DeleteButton.Visibility = Visibility.Visible;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult closes the modal window and reports false to the caller.
        DialogResult = false;
    }

    private void UploadIconButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "选择场景图标",
            Filter = "图片文件 (*.png;*.jpg;*.jpeg;*.bmp;*.ico)|*.png;*.jpg;*.jpeg;*.bmp;*.ico",
            Multiselect = false
        };

        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            // Import errors are shown as a warning and the dialog stays open with its current
            // selection.
            var importedIcon = _sceneIconService.ImportIcon(dialog.FileName);
            LoadIcons(importedIcon.FileName);
        }
        catch (Exception exception)
        {
            ShowWarning(exception.Message);
        }
    }

    private void DeleteButton_Click(object sender, RoutedEventArgs e)
    {
        if (_sourceScene is null)
        {
            return;
        }

        if (MessageBox.Show(
                this,
                $"确认删除场景“{_sourceScene.Name}”吗？",
                "删除场景",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        // ResultScene stays null on this path, so the caller must check DeleteRequested before
        // reading it.
        DeleteRequested = true;
        DialogResult = true;
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        var name = SceneNameTextBox.Text.Trim();
        var description = SceneDescriptionTextBox.Text.Trim();

        if (string.IsNullOrWhiteSpace(name))
        {
            ShowWarning("场景名称不能为空。");
            return;
        }

        // Limits apply after trimming; the name is checked first, so one warning covers only the
        // name when both are too long.
        if (name.Length > 20 || description.Length > 100)
        {
            ShowWarning(name.Length > 20
                ? "场景名称最多 20 个字符。"
                : "场景描述最多 100 个字符。");
            return;
        }

        if (IconListBox.SelectedItem is not SceneIconOption selectedIcon)
        {
            ShowWarning("请选择场景图标。");
            return;
        }

        var now = DateTime.Now.ToString("O");
        ResultScene = new LaunchScene
        {
            Id = _sourceScene?.Id ?? Guid.NewGuid().ToString("N"),
            Name = name,
            Description = description,
            Items = _sourceScene?.Items ?? [],
            CreatedAt = string.IsNullOrWhiteSpace(_sourceScene?.CreatedAt) ? now : _sourceScene.CreatedAt,
            UpdatedAt = now
        };
        ResultIconFileName = selectedIcon.FileName;

        DialogResult = true;
    }

    private void LoadIcons(string? selectedIconFileName)
    {
        var icons = _sceneIconService.GetAvailableIcons();
        IconListBox.ItemsSource = icons;

        // With no icons the list has no selection, and saving then shows the choose-an-icon
        // warning.
        if (icons.Count == 0)
        {
            return;
        }

        // The file name match ignores case; a blank or unmatched name falls back to the first
        // icon, so a non-empty list always has a selection.
        var selectedIcon = string.IsNullOrWhiteSpace(selectedIconFileName)
            ? null
            : icons.FirstOrDefault(icon => string.Equals(icon.FileName, selectedIconFileName, StringComparison.OrdinalIgnoreCase));

        IconListBox.SelectedItem = selectedIcon ?? icons[0];
    }

    private void ShowWarning(string message)
    {
        MessageBox.Show(this, message, "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
    }
}
