/*
 * Lets the user find game versions in other launchers' game directories and pick which to import
 * and how. Each scan, whether from the default path, the auto-scan candidates, a typed path or a
 * folder picked with Browse, adds newly found versions to one shared list and rebinds it to the
 * version list control. Each item's Selected change, the mode radio buttons and every scan or
 * clear refresh the preview text from that list. Confirm closes the dialog with true only when at
 * least one version is checked, and the result is exposed through Mode and SelectedVersions.
 */
using System.ComponentModel;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Forms;
using WpfButton = System.Windows.Controls.Button;
using WpfCheckBox = System.Windows.Controls.CheckBox;
using WpfRadioButton = System.Windows.Controls.RadioButton;
using WpfTextBlock = System.Windows.Controls.TextBlock;
using WpfTextBox = System.Windows.Controls.TextBox;
using WpfItemsControl = System.Windows.Controls.ItemsControl;
using WpfSelectionChangedEventArgs = System.Windows.Controls.SelectionChangedEventArgs;

namespace IxmeTia;

/// <summary>
/// 导入器：把其他启动器游戏目录里的版本引用或搬运到方境自己的 MinecraftPath，
/// 对标各启动器的“迁移/导入”。引用不复制文件，复制/硬链接会同时搬运 mods 与配置。
/// </summary>
public partial class MigrateWindow : Window
{
    private readonly int _existingInstanceCount;
    /// <summary>
    /// Collects versions from every scan until Clear; Scan keeps it free of duplicates by folder
    /// name plus game directory, and it is also the ItemsSource of MigrateVersionList.
    /// </summary>
    private readonly List<ImportableVersion> _versions = new();

    internal MigrateWindow(IEnumerable<string>? existingInstanceNames = null)
    {
        InitializeComponent();
        _existingInstanceCount = existingInstanceNames?.Count() ?? 0;

        // 默认预填常见位置：官方/HMCL 的 .minecraft。
        var defaultPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".minecraft");
        // Only the default location is scanned automatically on open; the other candidates wait
        // for the auto-scan button.
        if (Directory.Exists(defaultPath))
        {
            MigratePathInput.Text = defaultPath;
            Scan(defaultPath);
        }
        else
        {
            MigrateStatus.Text = "未在默认位置找到 .minecraft。点「自动扫描」查找其他启动器，或「浏览…」手动选择。";
        }
        // Runs even when nothing was scanned, so the preview shows the nothing-selected text from
        // the start.
        UpdatePreview();
    }

    /// <summary>
    /// When neither Reference nor Copy is checked, the mode falls to HardLink.
    /// </summary>
    internal MigrationMode Mode =>
        ReferenceMode.IsChecked == true ? MigrationMode.Reference
        : CopyMode.IsChecked == true ? MigrationMode.Copy
        : MigrationMode.HardLink;

    /// <summary>
    /// Builds a new array on each read, so callers get a snapshot that later checkbox changes do
    /// not alter.
    /// </summary>
    internal IReadOnlyList<ImportableVersion> SelectedVersions =>
        _versions.Where(version => version.Selected).ToArray();

    private void ModeChanged(object sender, RoutedEventArgs e) => UpdatePreview();

    private void UpdatePreview()
    {
        // Returns early if the preview block has not been assigned yet, which can happen when a
        // handler fires while InitializeComponent is still running.
        if (MigratePreviewText is null) return;
        var selected = SelectedVersions;
        if (selected.Count == 0)
        {
            MigratePreviewText.Text = "尚未勾选版本。";
            return;
        }
        // Bytes covers each version's folder plus its game directory's mods and saves, so versions
        // sharing one game directory count those folders once per version.
        var totalSize = selected.Sum(version => version.Bytes);
        var modeText = Mode switch
        {
            MigrationMode.Reference => "引用原目录（不复制）",
            MigrationMode.Copy => "复制到方境目录",
            _ => "硬链接到方境目录"
        };
        var note = Mode == MigrationMode.Reference
            ? "导入后实例直接使用原目录，存档/模组保持原样。"
            : $"导入时会额外搬运版本文件、mods、config、saves 与资源包（约 {BytesLabel(totalSize)}）。";
        // Names at most four folders: with six selected it lists the first four joined by 、 and
        // appends 等.
        MigratePreviewText.Text =
            $"将导入 {selected.Count} 个版本（{modeText}）：{string.Join("、", selected.Take(4).Select(version => version.FolderName))}"
            + (selected.Count > 4 ? " 等" : "")
            + $"。{note}";
    }

    private void ScanClicked(object sender, RoutedEventArgs e) => Scan(MigratePathInput.Text.Trim());

    private void AutoScanClicked(object sender, RoutedEventArgs e)
    {
        var total = 0;
        // Sums only newly discovered versions; each Scan writes its own status, which the summary
        // below then replaces.
        foreach (var candidate in CandidateDirectories())
        {
            if (!Directory.Exists(candidate)) continue;
            total += Scan(candidate);
        }
        MigrateStatus.Text = total == 0
            ? "没有找到可迁移的游戏目录。请用「浏览…」手动选择包含 versions 的 .minecraft 目录。"
            : $"自动扫描完成，共找到 {total} 个版本。";
        UpdatePreview();
    }

    /// <summary>
    /// Lazy iterator that may yield paths that do not exist; the caller checks each one before
    /// scanning.
    /// </summary>
    private static IEnumerable<string> CandidateDirectories()
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // 官方 / HMCL / TLauncher 典型位置
        yield return Path.Combine(appData, ".minecraft");
        // CurseForge、.hmcl 以及 MultiMC 系（PrismLauncher）的 instances
        yield return Path.Combine(userProfile, "Documents", "curseforge", "minecraft");
        yield return Path.Combine(appData, ".hmcl");
        foreach (var root in new[] { "PrismLauncher", "MultiMC", "Prism Launcher" })
        {
            var instancesRoot = Path.Combine(appData, root, "instances");
            if (!Directory.Exists(instancesRoot)) continue;
            // Every Prism or MultiMC instance folder yields its own .minecraft, so one launcher
            // can add many candidates.
            foreach (var instanceDir in Directory.EnumerateDirectories(instancesRoot))
                yield return Path.Combine(instanceDir, ".minecraft");
        }
    }

    private void BrowseClicked(object sender, RoutedEventArgs e)
    {
        using var browser = new FolderBrowserDialog
        {
            Description = "选择其他启动器的游戏目录（包含 versions 文件夹，通常名为 .minecraft）",
            UseDescriptionForTitle = true,
            ShowNewFolderButton = false
        };
        // Starts the picker at the typed path only when that path exists.
        if (Directory.Exists(MigratePathInput.Text.Trim()))
            browser.SelectedPath = MigratePathInput.Text.Trim();
        if (browser.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
        MigratePathInput.Text = browser.SelectedPath;
        Scan(browser.SelectedPath);
    }

    private void ClearClicked(object sender, RoutedEventArgs e)
    {
        _versions.Clear();
        // Nulling ItemsSource makes the control drop the old rows, since the cleared list raises
        // no change notification.
        MigrateVersionList.ItemsSource = null;
        MigrateStatus.Text = "列表已清空，可重新扫描。";
        UpdatePreview();
    }

    /// <summary>
    /// 接受 .minecraft 本身或其 versions 文件夹。
    /// 返回新发现的版本数。
    /// </summary>
    private int Scan(string root)
    {
        // Trimming quotes lets a path pasted as "C:\...\.minecraft" scan as typed.
        var normalized = root.Trim().Trim('"');
        if (normalized.Length == 0 || !Directory.Exists(normalized))
        {
            MigrateStatus.Text = "目录不存在，请检查路径。";
            return 0;
        }
        // 优先把输入当作 .minecraft 根；若没有 versions，则当作 versions 文件夹本身扫描。
        var versionsDirectory = Directory.Exists(Path.Combine(normalized, "versions"))
            ? Path.Combine(normalized, "versions")
            : normalized;
        // 若输入就是 versions 文件夹，则以其上级目录作为 gameDirectory。
        var gameDirectory = versionsDirectory.Equals(normalized, StringComparison.OrdinalIgnoreCase)
            ? Path.GetDirectoryName(normalized) ?? normalized
            : normalized;
        // A folder taken as the versions folder itself must hold at least one version folder.
        if (versionsDirectory == normalized
            && !Directory.EnumerateDirectories(normalized).Any(directory => File.Exists(Path.Combine(directory, Path.GetFileName(directory) + ".json"))))
        {
            // Reached when the folder has no versions subfolder and no child folder X holding
            // X.json; the game directory is then the input's parent, or the input itself at a
            // drive root.
            MigrateStatus.Text = "该目录下没有 versions 文件夹，可能不是完整的游戏目录：" + normalized;
            return 0;
        }

        var discovered = 0;
        // Each child folder counts as a version only if it holds a JSON named after the folder,
        // e.g. versions/1.20.4/1.20.4.json.
        foreach (var versionDirectory in Directory.EnumerateDirectories(versionsDirectory))
        {
            var folderName = Path.GetFileName(versionDirectory);
            var jsonFile = Path.Combine(versionDirectory, folderName + ".json");
            if (!File.Exists(jsonFile)) continue; // 没有版本 JSON 就不能启动
            // Rescanning the same directory adds nothing, and the match ignores case, matching
            // Windows paths.
            if (_versions.Any(item => item.FolderName.Equals(folderName, StringComparison.OrdinalIgnoreCase)
                && item.GameDirectory.Equals(gameDirectory, StringComparison.OrdinalIgnoreCase)))
                continue;

            string json;
            try
            {
                // An unreadable JSON skips just that version instead of ending the scan.
                json = File.ReadAllText(jsonFile);
            }
            catch (IOException) { continue; }
            catch (UnauthorizedAccessException) { continue; }

            // Mods and saves are counted from the game directory, so every version found in the
            // same directory shows the same mod and save counts.
            _versions.Add(new ImportableVersion
            {
                FolderName = folderName,   // 版本文件夹名 = JSON 文件名
                MinecraftVersion = ReadMinecraftVersion(json, folderName),
                GameDirectory = gameDirectory,
                Loader = GuessLoader(folderName, json),
                ModCount = CountFiles(Path.Combine(gameDirectory, "mods"), "*.jar"),
                SaveCount = CountDirectories(Path.Combine(gameDirectory, "saves")),
                Bytes = DirectorySize(versionDirectory) + DirectorySize(Path.Combine(gameDirectory, "mods")) + DirectorySize(Path.Combine(gameDirectory, "saves"))
            });
            discovered++;
        }
        // Sorts by text, not numerically, so "1.10.2" comes before "1.9.4" because '1' precedes
        // '9' at the third character.
        _versions.Sort((left, right) =>
        {
            var byMinecraft = string.Compare(left.MinecraftVersion, right.MinecraftVersion, StringComparison.OrdinalIgnoreCase);
            return byMinecraft != 0 ? byMinecraft : string.Compare(left.FolderName, right.FolderName, StringComparison.OrdinalIgnoreCase);
        });
        // 重新扫描时要先摘掉旧事件，否则同一版本会被反复回调导致预览抖动。
        foreach (var version in _versions) version.PropertyChanged -= VersionChanged;
        // Removing before adding leaves exactly one handler per item; removing a handler that was
        // never attached does nothing.
        foreach (var version in _versions) version.PropertyChanged += VersionChanged;
        // Reassigning the same List instance would not refresh the control, so it is cleared first
        // to force a full reload.
        MigrateVersionList.ItemsSource = null;
        MigrateVersionList.ItemsSource = _versions;
        // When nothing new is found the previous status text is left unchanged.
        if (discovered > 0)
            MigrateStatus.Text = $"在 {normalized} 中找到 {discovered} 个新版本（共 {_versions.Count} 个），勾选后点「导入所选版本」。";
        UpdatePreview();
        return discovered;
    }

    private void VersionChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only checkbox changes affect the preview, so other property names are ignored.
        if (e.PropertyName == nameof(ImportableVersion.Selected)) UpdatePreview();
    }

    /// <summary>
    /// Picks the base game version: inheritsFrom first, then id, then a version number taken from
    /// the folder name, and finally the folder name itself when no number is found.
    /// </summary>
    private static string ReadMinecraftVersion(string versionJson, string folderName)
    {
        // Forge、Fabric、OptiFine 的版本 JSON 会带 inheritsFrom（指向母体）；
        // 原版不带这个字段，但 id 本身就是版本号。
        try
        {
            using var document = JsonDocument.Parse(versionJson);
            if (document.RootElement.TryGetProperty("inheritsFrom", out var inherits)
                && inherits.GetString() is { Length: > 0 } inherited)
                return inherited;
            if (document.RootElement.TryGetProperty("id", out var id)
                && id.GetString() is { Length: > 0 } idText)
                return idText;
        }
        catch (JsonException) { }
        // 最末兜底：版本文件夹名通常就含有版本号（如 1.20.4-forge-49.0.38）
        var match = System.Text.RegularExpressions.Regex.Match(folderName, @"(?<!\d)(\d+\.\d+(?:\.\d+)?)(?!\d)");
        // The lookarounds keep the match from starting or ending inside a longer number; for
        // "1.20.4-forge-49.0.38" the first match is 1.20.4.
        return match.Success ? match.Groups[1].Value : folderName;
    }

    private static LoaderKind GuessLoader(string folderName, string versionJson)
    {
        // Checks run in order over the folder name and whole JSON text: neoforge before forge
        // because it contains "forge", so "1.20.1-NeoForge" gives NeoForge, and any mention of
        // fabric wins over forge.
        var text = (folderName + " " + versionJson).ToLowerInvariant();
        if (text.Contains("neoforge")) return LoaderKind.NeoForge;
        if (text.Contains("fabric")) return LoaderKind.Fabric;
        if (text.Contains("forge")) return LoaderKind.Forge;
        if (text.Contains("optifine")) return LoaderKind.OptiFine;
        return LoaderKind.Vanilla;
    }

    private static int CountFiles(string directory, string pattern)
    {
        // Counts only top-level matches; a missing folder or an access error yields zero.
        try { return Directory.Exists(directory) ? Directory.GetFiles(directory, pattern).Length : 0; }
        catch (IOException) { return 0; }
        catch (UnauthorizedAccessException) { return 0; }
    }

    private static int CountDirectories(string directory)
    {
        try { return Directory.Exists(directory) ? Directory.GetDirectories(directory).Length : 0; }
        catch (IOException) { return 0; }
        catch (UnauthorizedAccessException) { return 0; }
    }

    private static long DirectorySize(string directory)
    {
        try
        {
            if (!Directory.Exists(directory)) return 0;
            // Recursive total; the Exists filter drops files removed during enumeration, but any
            // IO or access error makes the whole folder report zero.
            return Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories)
                .Select(file => new FileInfo(file))
                .Where(file => file.Exists)
                .Sum(file => file.Length);
        }
        catch (IOException) { return 0; }
        catch (UnauthorizedAccessException) { return 0; }
    }

    /// <summary>
    /// Uses 1024-based units with at most one decimal, e.g. 1,572,864 bytes gives 1.5 MB and 1023
    /// gives "1023 B".
    /// </summary>
    private static string BytesLabel(long value) => value switch
    {
        >= 1024L * 1024 * 1024 => $"{value / (1024.0 * 1024 * 1024):0.#} GB",
        >= 1024L * 1024 => $"{value / (1024.0 * 1024):0.#} MB",
        >= 1024L => $"{value / 1024.0:0.#} KB",
        _ => $"{value} B"
    };

    private void ConfirmClicked(object sender, RoutedEventArgs e)
    {
        if (SelectedVersions.Count == 0)
        {
            System.Windows.MessageBox.Show(this, "请至少勾选一个要迁移的版本。", Title, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Setting DialogResult closes the dialog when it was opened with ShowDialog.
        DialogResult = true;
    }

    private void CancelClicked(object sender, RoutedEventArgs e) => DialogResult = false;

    /// <summary>
    /// One scanned version; its display properties are computed on each read from init-only data,
    /// and only Selected changes and raises notification.
    /// </summary>
    internal sealed class ImportableVersion : INotifyPropertyChanged
    {
        public required string FolderName { get; init; }
        public required string MinecraftVersion { get; init; }
        public required string GameDirectory { get; init; }
        public required LoaderKind Loader { get; init; }
        public required int ModCount { get; init; }
        public required int SaveCount { get; init; }
        public required long Bytes { get; init; }

        public string Title => FolderName;
        public string SizeLabel => BytesLabel(Bytes);
        /// <summary>
        /// Example: Minecraft 1.20.4 · Forge · 12 个 Mod · 3 个存档 · 1.5 GB.
        /// </summary>
        public string Detail => $"Minecraft {MinecraftVersion} · {LoaderLabel(Loader)} · {ModCount} 个 Mod · {SaveCount} 个存档 · {SizeLabel}";
        public string Directory => Path.Combine(GameDirectory, "versions", FolderName);

        /// <summary>
        /// Starts true, so every newly scanned version is checked by default.
        /// </summary>
        private bool _selected = true;
        public bool Selected
        {
            get => _selected;
            set
            {
                // Raises PropertyChanged only on a real change, so setting the same value does not
                // refresh the preview.
                if (_selected == value) return;
                _selected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Selected)));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Vanilla and any other value show as 原版.
        /// </summary>
        private static string LoaderLabel(LoaderKind loader) => loader switch
        {
            LoaderKind.Fabric => "Fabric",
            LoaderKind.Forge => "Forge",
            LoaderKind.NeoForge => "NeoForge",
            LoaderKind.OptiFine => "OptiFine",
            _ => "原版"
        };
    }
}
