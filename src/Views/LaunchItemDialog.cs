/*
 * Collects launch items from a WPF window in three modes: editing one existing item, adding new
 * ones by checking app candidates, or adding through a manual form opened from inside the
 * candidate panel. In plain add mode with the app type, a scan runs in the background and fills a
 * filtered, de-duplicated candidate list; Save returns every checked candidate. Otherwise Browse,
 * drag-and-drop or typing fills a one-path-per-line text box, and the last picked selection's
 * hidden target, arguments, working directory and icon are reused only while the saved path still
 * equals it. Results are exposed through ResultLaunchItems and ResultLaunchItem once DialogResult
 * is true.
 */
using Microsoft.Win32;
using OneClickWork.Models;
using OneClickWork.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace OneClickWork.Views;

public partial class LaunchItemDialog : Window
{
    /// <summary>
    /// Canonical lowercase type values that NormalizeItemType maps every spelling onto; they are
    /// also written into both ItemType and Type of each result.
    /// </summary>
    private const string AppItemType = "app";
    private const string FolderItemType = "folder";
    private const string FileItemType = "file";
    private const string UrlItemType = "url";
    /// <summary>
    /// Paths with this prefix name shell application entries rather than files, so they skip the
    /// file-existence check and get an empty working directory.
    /// </summary>
    private const string AppsFolderPathPrefix = "shell:AppsFolder\\";
    /// <summary>
    /// Fixed icon file names resolved through SceneIconService for folder and website previews,
    /// since those types keep no icon of their own.
    /// </summary>
    private const string FolderIconFileName = "wjj.png";
    private const string WebsiteIconFileName = "wz.png";

    /// <summary>
    /// Item being edited, or null when adding; its Id is kept and its Sort copied onto the saved
    /// result.
    /// </summary>
    private readonly LaunchItem? _sourceItem;
    private readonly bool _isEditMode;
    /// <summary>
    /// True only for the nested dialog made by CreateManualAddDialog; the constructor forces it
    /// false whenever an item is being edited.
    /// </summary>
    private readonly bool _isManualAddMode;
    private readonly SceneIconService _sceneIconService = new();
    private readonly LaunchItemDiscoveryService _discoveryService = new();
    private readonly ObservableCollection<AppCandidateView> _appCandidates = new();
    /// <summary>
    /// Filtered view over _appCandidates that the list binds to; the filter reads the search box on
    /// every Refresh.
    /// </summary>
    private readonly ICollectionView _appCandidatesView;
    /// <summary>
    /// Paths picked by Browse or drop; trusted only while the path text still matches them line for
    /// line, otherwise the text itself is parsed.
    /// </summary>
    private readonly List<string> _selectedCommonPaths = new();
    /// <summary>
    /// Icon of the last applied selection; the preview and single-path saves use it.
    /// </summary>
    private string _iconPath = string.Empty;
    private string _targetPath = string.Empty;
    private string _arguments = string.Empty;
    private string _workingDirectory = string.Empty;
    /// <summary>
    /// Path the hidden target, arguments and working directory belong to; a save only reuses them
    /// when its path equals this value ignoring case.
    /// </summary>
    private string _lastAppliedPath = string.Empty;
    /// <summary>
    /// Keeps the automatic scan on Loaded to a single run per dialog.
    /// </summary>
    private bool _hasAutoScanned;
    /// <summary>
    /// Re-entrancy guard shared by the automatic scan and the refresh button.
    /// </summary>
    private bool _isScanning;

    /// <summary>
    /// First entry of ResultLaunchItems, for callers that expect a single item.
    /// </summary>
    public LaunchItem? ResultLaunchItem { get; private set; }

    public List<LaunchItem> ResultLaunchItems { get; private set; } = new();

    public LaunchItemDialog()
        : this(null)
    {
    }

    public LaunchItemDialog(LaunchItem? item)
        : this(item, false)
    {
    }

    /// <summary>
    /// Used by ManualAddButton_Click; in this mode the form is shown even for the app type, so one
    /// app can be entered by hand.
    /// </summary>
    public static LaunchItemDialog CreateManualAddDialog()
    {
        return new LaunchItemDialog(null, true);
    }

    /// <summary>
    /// Shared constructor; the public overloads differ only in whether an item is passed, and
    /// manual mode is reachable only through the factory.
    /// </summary>
    private LaunchItemDialog(LaunchItem? item, bool isManualAddMode)
    {
        InitializeComponent();
        _sourceItem = item;
        _isEditMode = item != null;
        // Edit mode wins: passing an item together with the manual flag still gives an edit
        // dialog.
        _isManualAddMode = isManualAddMode && !_isEditMode;
        _appCandidatesView = CollectionViewSource.GetDefaultView(_appCandidates);
        _appCandidatesView.Filter = FilterAppCandidate;
        AppCandidatesList.ItemsSource = _appCandidatesView;

        if (item != null)
        {
            Title = "编辑启动项";
            // Tries ItemType first, then Type, and falls back to app when neither is recognised.
            var itemType = NormalizeItemType(item.ItemType, item.Type);
            SelectType(itemType);
            NameTextBox.Text = item.Name;
            // For apps the resolved target is shown instead of the stored path; e.g. TargetPath
            // "C:\A\a.exe" with Path "C:\A\a.lnk" shows the exe. Recording it as _lastAppliedPath
            // lets an unchanged path keep its arguments on save.
            var filePath = itemType == AppItemType && !string.IsNullOrWhiteSpace(item.TargetPath)
                ? item.TargetPath
                : item.Path;
            PathTextBox.Text = filePath;
            _lastAppliedPath = filePath;
            _targetPath = itemType == AppItemType && !string.IsNullOrWhiteSpace(item.TargetPath)
                ? item.TargetPath
                : filePath;
            _arguments = item.Arguments;
            _workingDirectory = item.WorkingDirectory;
            _iconPath = item.IconPath;
            DelaySecondsTextBox.Text = item.DelaySeconds.ToString();
            EnabledCheckBox.IsChecked = item.Enabled;
        }
        else if (_isManualAddMode)
        {
            Title = "手动添加启动项";
        }

        // Runs after the fields are restored so the icon preview and path box layout reflect the
        // loaded item.
        UpdatePanelState();
        RefreshCandidateEmptyState();

        // Scanning waits until the window is loaded so status text and message boxes have a
        // visible owner.
        Loaded += LaunchItemDialog_Loaded;
    }

    /// <summary>
    /// Scans automatically only in plain add mode with the app type selected, and only once;
    /// ScanApplicationsAsync catches its own errors, so this async void handler does not surface
    /// exceptions.
    /// </summary>
    private async void LaunchItemDialog_Loaded(object sender, RoutedEventArgs e)
    {
        if (_isEditMode || _isManualAddMode || _hasAutoScanned || GetSelectedItemType() != AppItemType)
        {
            return;
        }

        _hasAutoScanned = true;
        await ScanApplicationsAsync();
    }

    /// <summary>
    /// Unknown types select the application button. Callers pick the type before filling name, path
    /// and hidden state, because TypeRadioButton_Checked, when it runs for a type change, clears
    /// them.
    /// </summary>
    private void SelectType(string type)
    {
        switch (NormalizeItemType(type))
        {
            case FolderItemType:
                FolderTypeRadioButton.IsChecked = true;
                break;
            case FileItemType:
                FileTypeRadioButton.IsChecked = true;
                break;
            case UrlItemType:
                WebsiteTypeRadioButton.IsChecked = true;
                break;
            default:
                ApplicationTypeRadioButton.IsChecked = true;
                break;
        }
    }

    /// <summary>
    /// The null-conditional checks let this run before the controls exist, in which case it reports
    /// the app type.
    /// </summary>
    private string GetSelectedItemType()
    {
        if (FolderTypeRadioButton?.IsChecked == true)
        {
            return FolderItemType;
        }

        if (FileTypeRadioButton?.IsChecked == true)
        {
            return FileItemType;
        }

        if (WebsiteTypeRadioButton?.IsChecked == true)
        {
            return UrlItemType;
        }

        return AppItemType;
    }

    /// <summary>
    /// Events raised while the XAML is still loading are ignored so they cannot wipe fields.
    /// </summary>
    private void TypeRadioButton_Checked(object sender, RoutedEventArgs e)
    {
        if (!IsInitialized)
        {
            return;
        }

        // A path picked for one type means nothing for another, so switching type discards the
        // previous selection before redrawing.
        ClearCommonSelection();
        UpdatePanelState();
    }

    /// <summary>
    /// The candidate panel replaces the form only in plain add mode with the app type; the drop
    /// zone is hidden for URLs because nothing can be dropped as a URL.
    /// </summary>
    private void UpdatePanelState()
    {
        var itemType = GetSelectedItemType();
        var showAppScanPanel = !_isEditMode && !_isManualAddMode && itemType == AppItemType;
        AppAddPanel.Visibility = showAppScanPanel ? Visibility.Visible : Visibility.Collapsed;
        CommonItemPanel.Visibility = showAppScanPanel ? Visibility.Collapsed : Visibility.Visible;
        AutoScanButton.Visibility = showAppScanPanel ? Visibility.Visible : Visibility.Collapsed;
        ManualAddButton.Visibility = showAppScanPanel ? Visibility.Visible : Visibility.Collapsed;
        ManualDropZone.Visibility = itemType == UrlItemType ? Visibility.Collapsed : Visibility.Visible;
        UpdateBrowseButtonState();
        UpdatePathLabel();
        UpdatePathTextBoxState();
        UpdateCommonSelectionStatus();
        UpdateIconPreview();
    }

    private void UpdateBrowseButtonState()
    {
        var isUrlType = GetSelectedItemType() == UrlItemType;
        BrowseButton.IsEnabled = !isUrlType;
        BrowseButton.Visibility = isUrlType ? Visibility.Collapsed : Visibility.Visible;
    }

    private void UpdatePathLabel()
    {
        PathLabelTextBlock.Text = GetSelectedItemType() == UrlItemType ? "网址" : "路径";
    }

    /// <summary>
    /// Folders and files allow several selections unless editing; apps are always single and go
    /// through ApplySelectedLaunchPath so shortcuts are resolved.
    /// </summary>
    private void BrowseButton_Click(object sender, RoutedEventArgs e)
    {
        var itemType = GetSelectedItemType();
        if (itemType == UrlItemType)
        {
            return;
        }

        if (itemType == FolderItemType)
        {
            var folderDialog = new OpenFolderDialog
            {
                Title = "选择文件夹",
                Multiselect = !_isEditMode
            };

            if (folderDialog.ShowDialog(this) == true)
            {
                // With multi-select off only FolderName is filled, so it is wrapped in a
                // one-element array to share the multi-path code.
                ApplyCommonPaths(itemType, folderDialog.Multiselect
                    ? folderDialog.FolderNames
                    : new[] { folderDialog.FolderName });
            }

            return;
        }

        if (itemType == AppItemType)
        {
            var openDialog = new OpenFileDialog
            {
                Title = "选择应用/快捷方式",
                Filter = "应用/快捷方式 (*.exe;*.lnk;*.url)|*.exe;*.lnk;*.url|应用程序 (*.exe)|*.exe|快捷方式 (*.lnk)|*.lnk|网址快捷方式 (*.url)|*.url",
                CheckFileExists = true,
                Multiselect = false
            };

            if (openDialog.ShowDialog(this) == true)
            {
                ApplySelectedLaunchPath(openDialog.FileName);
            }

            return;
        }

        var openFileDialog = new OpenFileDialog
        {
            Title = "选择文件",
            Filter = "所有文件 (*.*)|*.*",
            CheckFileExists = true,
            Multiselect = !_isEditMode
        };

        if (openFileDialog.ShowDialog(this) == true)
        {
            ApplyCommonPaths(itemType, openFileDialog.FileNames);
        }
    }

    private async void AutoScanButton_Click(object sender, RoutedEventArgs e)
    {
        await ScanApplicationsAsync();
    }

    /// <summary>
    /// Opens a nested manual-add dialog; its results join the candidate list already checked, and a
    /// duplicate just gets its existing entry checked.
    /// </summary>
    private void ManualAddButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = CreateManualAddDialog();
        dialog.Owner = this;
        if (dialog.ShowDialog() != true || dialog.ResultLaunchItems.Count == 0)
        {
            return;
        }

        // Clearing a non-empty search refreshes the filter through TextChanged, so the added
        // entries are not hidden by an old keyword.
        AppSearchTextBox.Text = string.Empty;
        var addedCount = AddCandidates(dialog.ResultLaunchItems, selected: true);
        RefreshCandidateEmptyState();
        // A count of zero means every returned item was already listed.
        var message = addedCount > 0 ? $"已手动添加 {addedCount} 项" : "已选中已有手动项";
        AppCandidatesStatusTextBlock.Text = $"{message}，共 {_appCandidates.Count} 项。";
    }

    private void AppSearchTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        _appCandidatesView.Refresh();
        RefreshCandidateEmptyState();
    }

    /// <summary>
    /// Trims the keyword and matches it as a case-insensitive substring of the name, type text or
    /// path; e.g. " code " matches a candidate named "VS Code". A blank keyword shows everything.
    /// </summary>
    private bool FilterAppCandidate(object value)
    {
        if (value is not AppCandidateView candidate)
        {
            return false;
        }

        // The null-conditional covers the filter running before the search box exists.
        var keyword = AppSearchTextBox?.Text.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(keyword))
        {
            return true;
        }

        return candidate.Name.Contains(keyword, StringComparison.CurrentCultureIgnoreCase) ||
               candidate.TypeText.Contains(keyword, StringComparison.CurrentCultureIgnoreCase) ||
               candidate.Path.Contains(keyword, StringComparison.CurrentCultureIgnoreCase);
    }

    /// <summary>
    /// Runs discovery on a worker thread and merges the result on the UI thread after the await;
    /// candidates already listed keep their checked state because only new keys are added.
    /// </summary>
    private async Task ScanApplicationsAsync()
    {
        if (_isScanning)
        {
            return;
        }

        _isScanning = true;
        AutoScanButton.IsEnabled = false;
        var originalContent = AutoScanButton.Content?.ToString() ?? "刷新";
        AutoScanButton.Content = "扫描中...";
        AppCandidatesStatusTextBlock.Text = "正在扫描桌面和开始菜单...";

        try
        {
            // Only the icon cache path goes into the background work; the candidate collection and
            // controls are touched only after the await.
            var result = await Task.Run(() => _discoveryService.ScanApplications(GetIconCacheDirectory()));
            var addedCount = AddCandidates(result.Items, selected: false);
            _appCandidatesView.Refresh();
            RefreshCandidateEmptyState();
            var message = $"扫描完成：新增 {addedCount} 项，共 {_appCandidates.Count} 项。";
            if (result.Warnings.Count > 0)
            {
                message += $" 已跳过 {result.Warnings.Count} 项。";
            }

            AppCandidatesStatusTextBlock.Text = message;
        }
        catch (Exception ex)
        {
            // Failure is shown both in the status line and as a message box; the finally block
            // restores the button either way.
            AppCandidatesStatusTextBlock.Text = "扫描失败。";
            MessageBox.Show(this, ex.Message, "扫描失败", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            AutoScanButton.Content = originalContent;
            AutoScanButton.IsEnabled = true;
            _isScanning = false;
        }
    }

    private int AddCandidates(IEnumerable<LaunchItem> items, bool selected)
    {
        var addedCount = 0;
        foreach (var item in items)
        {
            if (AddCandidate(item, selected))
            {
                addedCount++;
            }
        }

        return addedCount;
    }

    /// <summary>
    /// Duplicates are found by BuildCandidateKey. A duplicate is never unchecked here; it is only
    /// checked when selected is true, and the method returns false so it is not counted as added.
    /// </summary>
    private bool AddCandidate(LaunchItem item, bool selected)
    {
        var key = BuildCandidateKey(item);
        var existing = _appCandidates.FirstOrDefault(candidate => candidate.Key == key);
        if (existing != null)
        {
            if (selected)
            {
                existing.IsSelected = true;
            }

            return false;
        }

        _appCandidates.Add(new AppCandidateView(item, GetDisplayIconPath(item), selected, key));
        return true;
    }

    /// <summary>
    /// The discovery service resolves an .exe, .lnk or .url; a null result shows its message, or a
    /// generic warning when the message is blank.
    /// </summary>
    private void ApplySelectedLaunchPath(string selectedPath)
    {
        var item = _discoveryService.BuildFromPath(
            selectedPath,
            GetIconCacheDirectory(),
            out var message);
        if (item == null)
        {
            ShowWarning(string.IsNullOrWhiteSpace(message) ? "无法解析选择的应用/快捷方式。" : message);
            return;
        }

        ApplyLaunchItemToForm(item);
    }

    /// <summary>
    /// The path box shows item.Path while the hidden target, arguments and working directory come
    /// from the item; non-app types clear them because only apps use them.
    /// </summary>
    private void ApplyLaunchItemToForm(LaunchItem item)
    {
        var itemType = NormalizeItemType(item.ItemType, item.Type);
        SelectType(itemType);
        NameTextBox.Text = item.Name;
        PathTextBox.Text = item.Path;
        // Remembers the applied path so a later save can tell whether the user edited it.
        _lastAppliedPath = item.Path;
        _targetPath = itemType == AppItemType ? item.TargetPath : string.Empty;
        _arguments = itemType == AppItemType ? item.Arguments : string.Empty;
        _workingDirectory = itemType == AppItemType ? item.WorkingDirectory : string.Empty;
        _iconPath = item.IconPath;
        UpdatePanelState();
    }

    /// <summary>
    /// Trims, drops blank entries and removes case-insensitive duplicates; an empty result leaves
    /// the form untouched. Auto-fill uses only the first path, and a name is filled only for a
    /// single path, since several paths get per-path names on save.
    /// </summary>
    private void ApplyCommonPaths(string itemType, IEnumerable<string> selectedPaths)
    {
        var paths = selectedPaths
            .Select(path => path.Trim())
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (paths.Count == 0)
        {
            return;
        }

        _selectedCommonPaths.Clear();
        _selectedCommonPaths.AddRange(paths);

        var result = LaunchItemAutoFillService.BuildFromSelectedPath(
            itemType,
            paths[0],
            GetIconCacheDirectory());

        // Joined one path per line so PathsMatchText recognises the text as this stored selection.
        PathTextBox.Text = string.Join(Environment.NewLine, paths);
        NameTextBox.Text = paths.Count == 1 ? result.Name : string.Empty;
        _lastAppliedPath = result.Path;
        _targetPath = itemType == AppItemType ? result.Path : string.Empty;
        _arguments = string.Empty;
        _workingDirectory = itemType == AppItemType
            ? Path.GetDirectoryName(result.Path) ?? string.Empty
            : string.Empty;
        _iconPath = result.IconPath;
        UpdatePathTextBoxState();
        UpdateCommonSelectionStatus();
        UpdateIconPreview();
    }

    /// <summary>
    /// Resets the text boxes and all hidden state; the name is cleared too because it belonged to
    /// the old selection.
    /// </summary>
    private void ClearCommonSelection()
    {
        _selectedCommonPaths.Clear();
        PathTextBox.Text = string.Empty;
        NameTextBox.Text = string.Empty;
        _lastAppliedPath = string.Empty;
        _targetPath = string.Empty;
        _arguments = string.Empty;
        _workingDirectory = string.Empty;
        _iconPath = string.Empty;
    }

    /// <summary>
    /// Once the typed text no longer matches the stored selection, the stored list is dropped and
    /// the text becomes the only source of paths.
    /// </summary>
    private void PathTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (!IsInitialized)
        {
            return;
        }

        if (_selectedCommonPaths.Count > 0 && !PathsMatchText(_selectedCommonPaths, PathTextBox.Text))
        {
            _selectedCommonPaths.Clear();
        }

        UpdatePathTextBoxState();
        UpdateCommonSelectionStatus();
    }

    /// <summary>
    /// More than one path switches the box to a taller, wrapping, scrolling layout. Enter adds
    /// lines only outside edit mode, because editing saves exactly one item.
    /// </summary>
    private void UpdatePathTextBoxState()
    {
        var isMultiLine = GetSelectedItemType() != UrlItemType && GetCurrentInputPaths().Count > 1;
        PathTextBox.AcceptsReturn = !_isEditMode && isMultiLine;
        PathTextBox.TextWrapping = isMultiLine ? TextWrapping.Wrap : TextWrapping.NoWrap;
        PathTextBox.VerticalScrollBarVisibility = isMultiLine ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled;
        PathTextBox.Height = isMultiLine ? 92 : 38;
        // The name box is disabled for several paths since each item then takes its auto-filled
        // name.
        NameTextBox.IsEnabled = GetCurrentInputPaths().Count <= 1;
    }

    /// <summary>
    /// The count message appears only for more than one non-URL path; URLs never show it.
    /// </summary>
    private void UpdateCommonSelectionStatus()
    {
        if (CommonSelectionStatusTextBlock == null)
        {
            return;
        }

        var itemType = GetSelectedItemType();
        var paths = GetCurrentInputPaths();
        if (itemType == UrlItemType)
        {
            CommonSelectionStatusTextBlock.Visibility = Visibility.Collapsed;
            return;
        }

        if (paths.Count > 1)
        {
            CommonSelectionStatusTextBlock.Text = $"已选择 {paths.Count} 项，保存后会一次添加。";
            CommonSelectionStatusTextBlock.Visibility = Visibility.Visible;
            return;
        }

        CommonSelectionStatusTextBlock.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Both sources give the same paths; the stored list is returned as a copy so callers cannot
    /// alter it.
    /// </summary>
    private List<string> GetCurrentInputPaths()
    {
        if (_selectedCommonPaths.Count > 0 && PathsMatchText(_selectedCommonPaths, PathTextBox.Text))
        {
            return _selectedCommonPaths.ToList();
        }

        return SplitInputLines(PathTextBox.Text);
    }

    /// <summary>
    /// Handles CRLF, LF and CR line ends, trims, drops blanks and removes case-insensitive
    /// duplicates keeping the first; e.g. "a\r\n\r\n A \nb" gives ["a", "b"].
    /// </summary>
    private static List<string> SplitInputLines(string text)
    {
        return text
            .Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None)
            .Select(path => path.Trim())
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Order matters but case does not; the count check exits early before the element comparison.
    /// </summary>
    private static bool PathsMatchText(IReadOnlyCollection<string> paths, string text)
    {
        var lines = SplitInputLines(text);
        return paths.Count == lines.Count && paths.SequenceEqual(lines, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Both drag events report Copy only when something droppable for the current type is being
    /// dragged.
    /// </summary>
    private void ManualDropZone_DragEnter(object sender, DragEventArgs e)
    {
        ApplyManualDropEffect(e);
    }

    private void ManualDropZone_DragOver(object sender, DragEventArgs e)
    {
        ApplyManualDropEffect(e);
    }

    /// <summary>
    /// Drop filters the paths again in ApplyDroppedPaths, so a stale drag effect cannot let
    /// mismatched paths through.
    /// </summary>
    private void ManualDropZone_Drop(object sender, DragEventArgs e)
    {
        ApplyManualDropEffect(e);
        if (!e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            return;
        }

        var dropped = e.Data.GetData(DataFormats.FileDrop) as string[];
        if (dropped == null || dropped.Length == 0)
        {
            return;
        }

        ApplyDroppedPaths(dropped);
    }

    /// <summary>
    /// Marking the event handled keeps the text box or other handlers from replacing the effect.
    /// </summary>
    private void ApplyManualDropEffect(DragEventArgs e)
    {
        e.Effects = GetAcceptedDroppedPaths(e).Count > 0
            ? DragDropEffects.Copy
            : DragDropEffects.None;
        e.Handled = true;
    }

    /// <summary>
    /// URLs accept no dropped files; other types keep only paths that pass IsAcceptedDroppedPath,
    /// de-duplicated ignoring case.
    /// </summary>
    private List<string> GetAcceptedDroppedPaths(DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            return new List<string>();
        }

        var dropped = e.Data.GetData(DataFormats.FileDrop) as string[];
        if (dropped == null || dropped.Length == 0)
        {
            return new List<string>();
        }

        var itemType = GetSelectedItemType();
        if (itemType == UrlItemType)
        {
            return new List<string>();
        }

        return dropped
            .Where(path => IsAcceptedDroppedPath(itemType, path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// A drop with nothing usable warns. For apps only the first accepted path is used because the
    /// app form holds one item; other types may take all of them.
    /// </summary>
    private void ApplyDroppedPaths(IEnumerable<string> droppedPaths)
    {
        var itemType = GetSelectedItemType();
        var acceptedPaths = droppedPaths
            .Where(path => IsAcceptedDroppedPath(itemType, path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (acceptedPaths.Count == 0)
        {
            ShowWarning("拖拽内容和当前类型不匹配。");
            return;
        }

        if (itemType == AppItemType)
        {
            ApplySelectedLaunchPath(acceptedPaths[0]);
            return;
        }

        ApplyCommonPaths(itemType, acceptedPaths);
    }

    /// <summary>
    /// Checks the file system at drop time: folders must exist as directories, files as files, and
    /// apps as files ending in .exe, .lnk or .url.
    /// </summary>
    private static bool IsAcceptedDroppedPath(string itemType, string droppedPath)
    {
        return itemType switch
        {
            FolderItemType => Directory.Exists(droppedPath),
            FileItemType => File.Exists(droppedPath),
            AppItemType => File.Exists(droppedPath) && IsSupportedApplicationSelection(Path.GetExtension(droppedPath)),
            _ => false
        };
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    /// <summary>
    /// The delay must parse as a non-negative integer after trimming; " 5 " gives 5, while "-1" or
    /// "abc" warns and keeps the dialog open.
    /// </summary>
    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        if (!int.TryParse(DelaySecondsTextBox.Text.Trim(), out var delaySeconds) || delaySeconds < 0)
        {
            ShowWarning("延迟秒数不能小于 0。");
            return;
        }

        var enabled = EnabledCheckBox.IsChecked == true;
        List<LaunchItem>? resultItems;
        if (!_isEditMode && !_isManualAddMode && GetSelectedItemType() == AppItemType)
        {
            // Reads _appCandidates rather than the filtered view, so checked candidates hidden by
            // the current search are still saved.
            resultItems = _appCandidates
                .Where(candidate => candidate.IsSelected)
                .Select(candidate => BuildLaunchItemFromCandidate(candidate.Item, delaySeconds, enabled))
                .ToList();

            if (resultItems.Count == 0)
            {
                ShowWarning("请先勾选要添加的应用。");
                return;
            }

            ResultLaunchItems = resultItems;
            ResultLaunchItem = resultItems[0];
            DialogResult = true;
            return;
        }

        // A null result means a warning was already shown, so the dialog simply stays open.
        resultItems = BuildLaunchItemsFromForm(delaySeconds, enabled);
        if (resultItems == null || resultItems.Count == 0)
        {
            return;
        }

        ResultLaunchItems = resultItems;
        ResultLaunchItem = resultItems[0];
        DialogResult = true;
    }

    /// <summary>
    /// Checks in order: no paths, several URLs, several paths while editing, then a missing name. A
    /// failure on any single path abandons the whole batch and returns null.
    /// </summary>
    private List<LaunchItem>? BuildLaunchItemsFromForm(int delaySeconds, bool enabled)
    {
        var itemType = GetSelectedItemType();
        var typedName = NameTextBox.Text.Trim();
        var paths = GetCurrentInputPaths();

        if (paths.Count == 0)
        {
            ShowWarning("路径/地址不能为空。");
            return null;
        }

        if (itemType == UrlItemType && paths.Count > 1)
        {
            ShowWarning("网址每次只能添加一个。");
            return null;
        }

        if (_isEditMode && paths.Count > 1)
        {
            ShowWarning("编辑启动项一次只能保存一项。");
            return null;
        }

        // With several paths each item is named by auto-fill; a single path requires a typed name.
        var shouldUseAutoName = paths.Count > 1;
        if (!shouldUseAutoName && string.IsNullOrWhiteSpace(typedName))
        {
            ShowWarning("名称不能为空。");
            return null;
        }

        var resultItems = new List<LaunchItem>();
        foreach (var selectedPath in paths)
        {
            // The URL is normalised here so auto-fill sees the full address; the second pass in
            // BuildLaunchItemFromValues leaves it unchanged because it already starts with a
            // scheme.
            var resultPath = itemType == UrlItemType ? NormalizeUrl(selectedPath) : selectedPath;
            var autoResult = LaunchItemAutoFillService.BuildFromSelectedPath(
                itemType,
                resultPath,
                GetIconCacheDirectory());
            var name = shouldUseAutoName ? autoResult.Name : typedName;
            var resultItem = BuildLaunchItemFromValues(
                itemType,
                name,
                resultPath,
                delaySeconds,
                enabled,
                autoResult.IconPath,
                useCurrentState: paths.Count == 1);
            if (resultItem == null)
            {
                return null;
            }

            resultItems.Add(resultItem);
        }

        return resultItems;
    }

    /// <summary>
    /// Validates by type: URLs must be absolute http or https, folders must exist, files and
    /// non-shell app paths must exist, while shell app entries skip the check.
    /// </summary>
    private LaunchItem? BuildLaunchItemFromValues(
        string itemType,
        string name,
        string path,
        int delaySeconds,
        bool enabled,
        string iconPath,
        bool useCurrentState)
    {
        if (itemType == UrlItemType)
        {
            path = NormalizeUrl(path);
            if (!IsHttpUrl(path))
            {
                ShowWarning("网址格式不正确。");
                return null;
            }
        }
        else if (itemType == FolderItemType)
        {
            if (!Directory.Exists(path))
            {
                ShowWarning("文件夹不存在。");
                return null;
            }
        }
        else if (itemType != AppItemType || !IsAppsFolderPath(path))
        {
            if (!File.Exists(path))
            {
                ShowWarning(itemType == AppItemType ? "应用路径不存在。" : "文件不存在。");
                return null;
            }
        }

        if (itemType == AppItemType)
        {
            // Shortcuts are resolved again through the discovery service, then take the typed
            // name, delay, enabled flag and the edited item's Sort. A null result, for an .exe or
            // after a resolve warning, falls through to the plain build below.
            var selectedApp = TryBuildSelectedAppItem(path);
            if (selectedApp != null)
            {
                selectedApp.Name = name;
                selectedApp.DelaySeconds = delaySeconds;
                selectedApp.Enabled = enabled;
                selectedApp.Sort = _sourceItem?.Sort ?? 0;
                return selectedApp;
            }
        }

        // For a single unchanged path the stored target is reused; otherwise the typed path itself
        // is the target.
        var targetPath = itemType == AppItemType
            ? useCurrentState ? GetCurrentTargetPath(path) : path
            : string.Empty;
        var workingDirectory = itemType == AppItemType
            ? useCurrentState
                ? GetCurrentWorkingDirectory(path)
                : Path.GetDirectoryName(path) ?? string.Empty
            : string.Empty;

        // Editing keeps the original Id; new items get a dashless GUID string.
        return new LaunchItem
        {
            Id = _isEditMode && _sourceItem != null ? _sourceItem.Id : Guid.NewGuid().ToString("N"),
            Name = name,
            ItemType = itemType,
            Type = itemType,
            Path = itemType == AppItemType ? targetPath : path,
            TargetPath = targetPath,
            Arguments = itemType == AppItemType
                && useCurrentState
                && string.Equals(path, _lastAppliedPath, StringComparison.OrdinalIgnoreCase)
                ? _arguments
                : string.Empty,
            WorkingDirectory = workingDirectory,
            IconPath = itemType == FolderItemType || itemType == UrlItemType
                ? string.Empty
                : iconPath,
            DelaySeconds = delaySeconds,
            Enabled = enabled,
            Sort = _sourceItem?.Sort ?? 0
        };
    }

    /// <summary>
    /// Only .lnk and .url need resolving; anything else returns null at once. The result keeps the
    /// edited item's Id, and the delay and enabled values passed here are overwritten by the
    /// caller.
    /// </summary>
    private LaunchItem? TryBuildSelectedAppItem(string path)
    {
        var extension = Path.GetExtension(path);
        if (!string.Equals(extension, ".lnk", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(extension, ".url", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var resultItem = _discoveryService.BuildFromPath(
            path,
            GetIconCacheDirectory(),
            out var message);
        if (resultItem == null)
        {
            ShowWarning(string.IsNullOrWhiteSpace(message) ? "无法解析选择的应用/快捷方式。" : message);
            return null;
        }

        return BuildLaunchItemFromCandidate(resultItem, 0, true, _sourceItem?.Id);
    }

    /// <summary>
    /// Uses the stored target only when one exists and the path is unchanged; otherwise the path is
    /// its own target.
    /// </summary>
    private string GetCurrentTargetPath(string path)
    {
        if (!string.IsNullOrWhiteSpace(_targetPath) &&
            string.Equals(path, _lastAppliedPath, StringComparison.OrdinalIgnoreCase))
        {
            return _targetPath;
        }

        return path;
    }

    /// <summary>
    /// Shell entries have no directory. Otherwise an unchanged path keeps its stored directory, and
    /// any other path uses its parent; e.g. "C:\Tools\x.exe" gives "C:\Tools".
    /// </summary>
    private string GetCurrentWorkingDirectory(string path)
    {
        if (IsAppsFolderPath(path))
        {
            return string.Empty;
        }

        if (!string.IsNullOrWhiteSpace(_workingDirectory) &&
            string.Equals(path, _lastAppliedPath, StringComparison.OrdinalIgnoreCase))
        {
            return _workingDirectory;
        }

        return Path.GetDirectoryName(path) ?? string.Empty;
    }

    /// <summary>
    /// Copies a candidate into a new item, with a new Id unless one is given. For apps both Path
    /// and TargetPath become the first non-blank of TargetPath and Path; e.g. blank TargetPath and
    /// Path "C:\a.lnk" gives "C:\a.lnk" for both.
    /// </summary>
    private static LaunchItem BuildLaunchItemFromCandidate(
        LaunchItem sourceItem,
        int delaySeconds,
        bool enabled,
        string? id = null)
    {
        var itemType = NormalizeItemType(sourceItem.ItemType, sourceItem.Type);
        var targetPath = itemType == AppItemType
            ? GetFirstValue(sourceItem.TargetPath, sourceItem.Path)
            : string.Empty;
        var path = itemType == AppItemType ? targetPath : sourceItem.Path;
        return new LaunchItem
        {
            Id = id ?? Guid.NewGuid().ToString("N"),
            Name = sourceItem.Name,
            ItemType = itemType,
            Type = itemType,
            Path = path,
            TargetPath = targetPath,
            Arguments = itemType == AppItemType ? sourceItem.Arguments : string.Empty,
            WorkingDirectory = itemType == AppItemType ? sourceItem.WorkingDirectory : string.Empty,
            IconPath = itemType == FolderItemType || itemType == UrlItemType ? string.Empty : sourceItem.IconPath,
            DelaySeconds = delaySeconds,
            Enabled = enabled,
            Sort = sourceItem.Sort
        };
    }

    private void ShowWarning(string message)
    {
        MessageBox.Show(this, message, "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    /// <summary>
    /// Per-user icon cache under local application data; the path is rebuilt on each call, not
    /// cached.
    /// </summary>
    private static string GetIconCacheDirectory()
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "OneClickWork",
            "icons");
    }

    /// <summary>
    /// Skipped while the form panel is hidden. Folders and URLs show their fixed icon; other types
    /// show _iconPath if that file exists, else the default app icon. A missing file or a load
    /// error thrown while building the bitmap clears the image.
    /// </summary>
    private void UpdateIconPreview()
    {
        if (CommonItemPanel.Visibility != Visibility.Visible)
        {
            return;
        }

        var itemType = GetSelectedItemType();
        var previewPath = itemType switch
        {
            FolderItemType => _sceneIconService.ResolveIconPath(FolderIconFileName),
            UrlItemType => _sceneIconService.ResolveIconPath(WebsiteIconFileName),
            _ => !string.IsNullOrWhiteSpace(_iconPath) && File.Exists(_iconPath)
                ? _iconPath
                : _sceneIconService.GetDefaultAppIconPath()
        };

        if (string.IsNullOrWhiteSpace(previewPath) || !File.Exists(previewPath))
        {
            IconPreviewImage.Source = null;
            return;
        }

        try
        {
            IconPreviewImage.Source = new BitmapImage(new Uri(previewPath, UriKind.Absolute));
        }
        catch
        {
            IconPreviewImage.Source = null;
        }
    }

    /// <summary>
    /// Same icon choice as the preview, made once per candidate when it is added.
    /// </summary>
    private string GetDisplayIconPath(LaunchItem item)
    {
        var itemType = NormalizeItemType(item.ItemType, item.Type);
        if (itemType == FolderItemType)
        {
            return _sceneIconService.ResolveIconPath(FolderIconFileName);
        }

        if (itemType == UrlItemType)
        {
            return _sceneIconService.ResolveIconPath(WebsiteIconFileName);
        }

        if (!string.IsNullOrWhiteSpace(item.IconPath) && File.Exists(item.IconPath))
        {
            return item.IconPath;
        }

        return _sceneIconService.GetDefaultAppIconPath();
    }

    /// <summary>
    /// Tells an empty list apart from a search that hides every entry; IsEmpty reflects the filter
    /// because callers refresh the view first.
    /// </summary>
    private void RefreshCandidateEmptyState()
    {
        if (_appCandidates.Count == 0)
        {
            NoAppCandidatesTextBlock.Text = "暂无应用候选";
            NoAppCandidatesTextBlock.Visibility = Visibility.Visible;
            return;
        }

        if (_appCandidatesView.IsEmpty)
        {
            NoAppCandidatesTextBlock.Text = "没有匹配的应用";
            NoAppCandidatesTextBlock.Visibility = Visibility.Visible;
            return;
        }

        NoAppCandidatesTextBlock.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// The key joins type, effective path, arguments and working directory, each trimmed; e.g. an
    /// app at "C:\A\a.exe" started in "C:\A" gives "app|C:\A\a.exe||C:\A". Keys are compared
    /// ordinally, so paths differing only in case count as different.
    /// </summary>
    private static string BuildCandidateKey(LaunchItem item)
    {
        var itemType = NormalizeItemType(item.ItemType, item.Type);
        var path = itemType == AppItemType ? GetFirstValue(item.TargetPath, item.Path) : item.Path;
        var arguments = item.Arguments ?? string.Empty;
        var workingDirectory = item.WorkingDirectory ?? string.Empty;
        return $"{itemType}|{path.Trim()}|{arguments.Trim()}|{workingDirectory.Trim()}";
    }

    private static string NormalizeUrl(string url)
    {
        var value = url.Trim();
        if (string.IsNullOrWhiteSpace(value) ||
            value.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            value.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            return value;
        }

        return "https://" + value;
    }

    /// <summary>
    /// Accepts only absolute URIs whose scheme is http or https; any other scheme fails validation.
    /// </summary>
    private static bool IsHttpUrl(string value)
    {
        return Uri.TryCreate(value, UriKind.Absolute, out var uri) &&
               (string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase));
    }

    private static bool IsSupportedApplicationSelection(string extension)
    {
        return string.Equals(extension, ".exe", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(extension, ".lnk", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(extension, ".url", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsAppsFolderPath(string path)
    {
        return path.Trim().StartsWith(AppsFolderPathPrefix, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the first value that maps to a known type, accepting the English names and the
    /// localized labels after trimming and lowercasing; e.g. (null, "folder") gives folder, and
    /// all-unknown or no values give app.
    /// </summary>
    private static string NormalizeItemType(params string?[] values)
    {
        foreach (var value in values)
        {
            var normalized = (value ?? string.Empty).Trim().ToLowerInvariant() switch
            {
                AppItemType or "应用" or "应用程序" => AppItemType,
                "文件夹" or FolderItemType => FolderItemType,
                "文件" or FileItemType => FileItemType,
                UrlItemType or "网址" => UrlItemType,
                _ => string.Empty
            };

            if (!string.IsNullOrWhiteSpace(normalized))
            {
                return normalized;
            }
        }

        return AppItemType;
    }

    /// <summary>
    /// Display label used for the candidate list's type column and its search.
    /// </summary>
    private static string GetTypeText(string itemType)
    {
        return NormalizeItemType(itemType) switch
        {
            FolderItemType => "文件夹",
            FileItemType => "文件",
            UrlItemType => "网址",
            _ => "应用"
        };
    }

    /// <summary>
    /// First non-blank value, or empty when all are null or blank.
    /// </summary>
    private static string GetFirstValue(params string?[] values)
    {
        return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? string.Empty;
    }

    /// <summary>
    /// Binding wrapper for one candidate; only IsSelected can change and raises PropertyChanged,
    /// while the other members are fixed or derived from Item.
    /// </summary>
    private sealed class AppCandidateView : INotifyPropertyChanged
    {
        private bool _isSelected;

        public AppCandidateView(LaunchItem item, string iconPath, bool isSelected, string key)
        {
            Item = item;
            IconPath = iconPath;
            _isSelected = isSelected;
            Key = key;
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        public LaunchItem Item { get; }

        public string Key { get; }

        public string Name => Item.Name;

        /// <summary>
        /// Same effective path as BuildCandidateKey, so the list shows the resolved target for
        /// apps.
        /// </summary>
        public string Path => NormalizeItemType(Item.ItemType, Item.Type) == AppItemType
            ? GetFirstValue(Item.TargetPath, Item.Path)
            : Item.Path;

        public string TypeText => GetTypeText(NormalizeItemType(Item.ItemType, Item.Type));

        public string IconPath { get; }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // Setting the current value raises no event, which avoids redundant binding
                // updates.
                if (_isSelected == value)
                {
                    return;
                }

                _isSelected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
            }
        }
    }
}
