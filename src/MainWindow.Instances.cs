using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace IxmeTia;

// 实例页与启动：实例列表、详情设置、复制 / 删除，以及安装与启动的入口。
public partial class MainWindow
{
    private static readonly IconSourceConverter InstanceIcons = new();
    // The instance whose settings the detail card shows; a pending icon belongs to it alone.
    private Guid? _detailsInstance;

    private static string InstanceIconFolder => Path.Combine(LauncherData.Root, "instance-icons");

    private bool IsGameDirectoryInUse(string directory) => IsModDirectoryInUse(directory);

    /// <summary>
    /// Fills the instance list (grouped as InstanceGroupBy says), the home picker and recent cards,
    /// and the detail card of the selected instance, then the control states.
    /// </summary>
    private void RefreshInstances()
    {
        // Set before the selection guard: an unknown stored mode falls back to "Manual" through
        // InstanceGroupByChanged, which refreshes again.
        InstanceGroupByInput.SelectedIndex = _data.InstanceGroupBy switch { "Version" => 1, "Loader" => 2, "None" => 3, _ => 0 };
        var current = Current;
        var instances = _data.Instances.ToArray();
        _syncingSelection = true;
        try
        {
            _instanceView ??= new CollectionViewSource();
            _instanceView.GroupDescriptions.Clear();
            string? group = _data.InstanceGroupBy switch
            {
                "Version" => nameof(GameInstance.Version),
                "Loader" => nameof(GameInstance.LoaderGroupLabel),
                "None" => null,
                _ => nameof(GameInstance.GroupLabel)
            };
            if (group is not null) _instanceView.GroupDescriptions.Add(new PropertyGroupDescription(group));
            _instanceView.Source = instances;
            InstanceList.ItemsSource = _instanceView.View;
            InstanceList.SelectedItem = current;
            HomeVersionSelect.ItemsSource = instances;
            HomeVersionSelect.SelectedItem = current;
            // Most recently played first; instances never played follow in list order.
            RecentInstancesList.ItemsSource = instances.OrderByDescending(item => item.LastPlayed ?? DateTimeOffset.MinValue).Take(4).ToArray();
            EmptyInstances.Visibility = instances.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            InstanceGroupInput.ItemsSource = instances.Select(item => item.Group.Trim()).Where(name => name.Length > 0)
                .Distinct(StringComparer.CurrentCultureIgnoreCase).Order().ToArray();
        }
        finally
        {
            _syncingSelection = false;
        }
        ShowInstanceDetails(current);
        UpdateControls();
    }

    private void ShowInstanceDetails(GameInstance? item)
    {
        if (item?.Id != _detailsInstance)
        {
            _pendingInstanceIcon = null;
            _pendingIconClear = false;
            _detailsInstance = item?.Id;
        }
        InstanceDetails.IsEnabled = item is not null;
        HomeInstance.Text = item?.Name ?? "还没有实例";
        InstanceHeading.Text = item?.Name ?? "选择一个实例";
        InstanceSubtitle.Text = item is null ? "" : item.VersionLabel + "  ·  " + InstanceStatus(item);
        HomeInstanceDetail.Text = item is null ? "从版本列表新建实例，或导入整合包。" : InstanceSubtitle.Text;
        InstanceName.Text = item?.Name ?? "";
        InstanceMemory.Text = item?.MemoryMb.ToString() ?? "";
        InstanceJavaPath.Text = item?.JavaPath ?? "";
        InstanceJvmArgs.Text = item?.JvmArguments ?? "";
        InstanceGroupInput.Text = item?.Group ?? "";
        InstanceJavaEffective.Text = item is null ? ""
            : item.JavaPath.Length > 0 ? "此实例使用：" + item.JavaPath
            : _data.JavaPath.Length > 0 ? "使用全局 Java：" + _data.JavaPath
            : $"自动准备 Java {JavaRuntimeDetector.RequiredJavaMajor(item.Version)}（按游戏版本）";
        ShowInstanceIcon(item);
        UpdateInstanceDirectoryText(item);
    }

    private void ShowInstanceIcon(GameInstance? item)
    {
        InstanceIconPreview.Source = _pendingInstanceIcon is { } pending ? LoadIconFile(pending)
            : _pendingIconClear || item is null ? null
            : InstanceIcons.Convert(item.Icon, typeof(ImageSource), null, CultureInfo.CurrentCulture) as ImageSource;
        InstanceIconHint.Text = _pendingInstanceIcon is { } file ? $"已选择 {Path.GetFileName(file)}，点击「保存」后生效。"
            : _pendingIconClear ? "将清除图标，点击「保存」后生效。"
            : item is { Icon.Length: > 0 } ? "已设置图标。" : "未设置图标。";
    }

    private static ImageSource? LoadIconFile(string path)
    {
        try
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // Read whole at once, so the chosen file is not held open.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.DecodePixelWidth = 64;
            bitmap.UriSource = new Uri(path);
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException
            or FormatException or ArgumentException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>Puts the instance with the same Id in place of the stored one, then refreshes.</summary>
    private bool ReplaceInstance(GameInstance instance)
    {
        int index = _data.Instances.FindIndex(item => item.Id == instance.Id);
        if (index < 0) return false;
        // A new list, so a failed commit leaves the stored one untouched.
        var instances = new List<GameInstance>(_data.Instances) { [index] = instance };
        if (!Commit(_data with { Instances = instances })) return false;
        RefreshInstances();
        return true;
    }

    private string InstanceStatus(GameInstance instance)
    {
        if (IsRunning(instance)) return "游戏运行中";
        long minutes = instance.PlayMinutes;
        if (minutes <= 0) return instance.StatusLabel;
        string played = minutes < 60 ? $"{minutes} 分钟" : minutes % 60 == 0 ? $"{minutes / 60} 小时" : $"{minutes / 60} 小时 {minutes % 60} 分钟";
        return instance.StatusLabel + "  ·  已游玩 " + played;
    }

    /// <summary>
    /// Installs (launch false: install, verify or repair) or launches an instance: the preflight
    /// and the safety snapshot first when launching, then PrepareAndRunAsync as one operation.
    /// </summary>
    private async Task RunGameAsync(GameInstance instance, bool launch = true, string? serverAddress = null, bool skipPreflight = false)
    {
        if (Busy) return;
        // Callers may hold an older copy (a recent card, a dialog); the stored instance is the one run.
        if (_data.Instances.Find(item => item.Id == instance.Id) is not { } item)
        {
            Status("此实例已不存在。", true);
            return;
        }
        if (IsRunning(item))
        {
            Status("此实例的游戏仍在运行。", true);
            return;
        }
        if (launch && !GuardianControls.CanLaunch(GuardianControls.Load(), out int played))
        {
            Status($"今日已游玩 {played} 分钟，已达家长模式的每日上限，无法启动游戏。", true);
            return;
        }
        if (launch && !skipPreflight && !await EnsurePreflightAsync(item))
        {
            Status("启动体检有未解决的问题，已取消启动。", true);
            return;
        }
        // A fix in the preflight window may have committed a newer copy or started a repair.
        item = _data.Instances.Find(stored => stored.Id == item.Id) ?? item;
        if (Busy)
        {
            Status("请等待当前操作完成后再启动。", true);
            return;
        }
        string directory = ResolveGameDirectory(item);
        string message = launch
            ? (item.IsInstalled ? $"正在启动「{item.Name}」…" : $"正在安装并启动「{item.Name}」…")
            : (item.IsInstalled ? $"正在校验并修复「{item.Name}」…" : $"正在安装「{item.Name}」…");
        await RunOperationAsync(message, async token =>
        {
            // Only the snapshot taken for this run can be offered after a crash.
            _safetySnapshots.Remove(item.Id);
            if (launch && _data.SafetySnapshot && Directory.Exists(directory) && !IsGameDirectoryInUse(directory))
            {
                Status("正在创建启动保险快照…");
                try
                {
                    var snapshot = await Task.Run(() => CreateSafetySnapshot(directory), token);
                    _safetySnapshots[item.Id] = snapshot;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
                {
                    // A snapshot that cannot be written never blocks the launch.
                    LauncherDiagnostics.Write("启动保险快照失败", ex);
                }
                Status(message);
            }
            token.ThrowIfCancellationRequested();
            await PrepareAndRunAsync(item, launch, serverAddress, token);
        });
    }

    private async void CopyInstanceClicked(object sender, RoutedEventArgs e)
    {
        if (Current is not { } source || Busy) return;
        if (IsRunning(source))
        {
            Status("请先退出该实例正在运行的游戏，再复制实例。", true);
            return;
        }
        // Names stay within 48 characters: 42 + " 副本" + " N".
        string baseName = (source.Name.Length > 42 ? source.Name[..42] : source.Name) + " 副本";
        string name = baseName;
        for (int number = 2; _data.Instances.Any(item => item.Name.Equals(name, StringComparison.CurrentCultureIgnoreCase)); number++)
            name = $"{baseName} {number}";
        // The copy gets its own launcher-managed folder and starts with no play history.
        var clone = source with { Id = Guid.NewGuid(), Name = name, LastPlayed = null, PlayMinutes = 0, GameDirectoryOverride = "" };
        await RunOperationAsync($"正在复制实例「{source.Name}」…", token => CopyInstanceAsync(source, clone, token));
    }

    /// <summary>
    /// Drops the instance from the list. Its game folder stays on disk.
    /// </summary>
    private async void RemoveInstanceClicked(object sender, RoutedEventArgs e)
    {
        if (Current is not { } item || Busy) return;
        if (IsRunning(item))
        {
            Status("请先退出该实例正在运行的游戏。", true);
            return;
        }
        if (MessageBox.Show(this, $"删除实例「{item.Name}」？\n\n实例会从列表中移除；游戏目录中的存档、Mod 与配置保留在磁盘上：\n{item.GameDirectory}",
            "删除实例", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }
        await RunOperationAsync($"正在删除实例「{item.Name}」…", token =>
        {
            var rest = _data.Instances.Where(instance => instance.Id != item.Id).ToList();
            if (!Commit(_data with { Instances = rest, SelectedInstance = rest.FirstOrDefault()?.Id })) return Task.CompletedTask;
            _safetySnapshots.Remove(item.Id);
            DeleteUnusedIcon(item.Icon);
            RefreshInstances();
            Status($"已删除实例「{item.Name}」。游戏文件仍保留在 {item.GameDirectory}。");
            return Task.CompletedTask;
        });
    }

    /// <summary>Saves the Java path, JVM arguments, icon and group of the selected instance.</summary>
    private void SaveInstanceClicked(object sender, RoutedEventArgs e)
    {
        if (Current is not { } item || Busy) return;
        // Quotes are stripped as in the global Java setting; empty means the global setting.
        string java = InstanceJavaPath.Text.Trim().Trim('"');
        if (java.Length > 0)
        {
            string file = Path.GetFileName(java);
            if (!Path.IsPathFullyQualified(java) || !File.Exists(java)
                || (!file.Equals("javaw.exe", StringComparison.OrdinalIgnoreCase) && !file.Equals("java.exe", StringComparison.OrdinalIgnoreCase)))
            {
                Status("请输入有效的 javaw.exe 或 java.exe 的完整路径，或留空使用全局设置。", true);
                return;
            }
        }
        string icon = item.Icon;
        string? copied = null;
        if (_pendingInstanceIcon is { } source)
        {
            // A fresh name per choice, so a copy sharing the old file keeps its icon.
            icon = $"{item.Id:N}-{DateTime.UtcNow:yyyyMMddHHmmssfff}{Path.GetExtension(source).ToLowerInvariant()}";
            try
            {
                Directory.CreateDirectory(InstanceIconFolder);
                File.Copy(source, copied = Path.Combine(InstanceIconFolder, icon), true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Status("无法保存图标。" + ErrorText(ex), true);
                return;
            }
        }
        else if (_pendingIconClear)
        {
            icon = "";
        }
        // Unsaved name and memory edits belong to the apply button and survive the refresh.
        var (name, memory) = (InstanceName.Text, InstanceMemory.Text);
        if (!ReplaceInstance(item with { JavaPath = java, JvmArguments = InstanceJvmArgs.Text.Trim(), Icon = icon, Group = InstanceGroupInput.Text.Trim() }))
        {
            if (copied is not null) TryDeleteFile(copied);
            return;
        }
        (InstanceName.Text, InstanceMemory.Text) = (name, memory);
        _pendingInstanceIcon = null;
        _pendingIconClear = false;
        ShowInstanceIcon(Current);
        if (icon != item.Icon) DeleteUnusedIcon(item.Icon);
        Status($"已保存「{item.Name}」的 Java、JVM 参数、图标与分组，下次启动生效。");
    }

    /// <summary>Applies the name and memory of the selected instance.</summary>
    private void ApplyInstanceSettingsClicked(object sender, RoutedEventArgs e)
    {
        if (Current is not { } item || Busy) return;
        string name = InstanceName.Text.Trim();
        if (name.Length == 0)
        {
            Status("实例名称不能为空。", true);
            return;
        }
        if (!int.TryParse(InstanceMemory.Text.Trim(), out int memory) || memory is < 512 or > 65536)
        {
            Status("实例内存须为 512–65536 MB 的整数。", true);
            return;
        }
        // Unsaved edits that belong to the save button survive the refresh.
        var (java, jvm, group) = (InstanceJavaPath.Text, InstanceJvmArgs.Text, InstanceGroupInput.Text);
        name = name.Length > 48 ? name[..48] : name;
        if (!ReplaceInstance(item with { Name = name, MemoryMb = memory })) return;
        (InstanceJavaPath.Text, InstanceJvmArgs.Text, InstanceGroupInput.Text) = (java, jvm, group);
        Status(_data.Launch.MemoryMode == GameMemoryMode.Instance
            ? $"已应用「{name}」的名称与内存（{memory} MB）。"
            : $"已应用「{name}」的名称与内存；当前内存模式不是「按实例」，在启动设置中切换后此内存生效。");
    }

    private void BrowseInstanceJavaClicked(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Title = "选择此实例使用的 Java", Filter = "Java 可执行文件|javaw.exe;java.exe" };
        if (dialog.ShowDialog(this) != true) return;
        InstanceJavaPath.Text = dialog.FileName;
        Status("已选择 Java。点击「保存」后此实例使用该路径。");
    }

    private async void DetectInstanceJavaClicked(object sender, RoutedEventArgs e)
    {
        int? required = Current is { } item ? JavaRuntimeDetector.RequiredJavaMajor(item.Version) : null;
        DetectInstanceJavaButton.IsEnabled = false;
        try
        {
            var found = await Task.Run(JavaRuntimeDetector.EnumerateInstalled);
            InstanceJavaPath.ItemsSource = found.Select(java => java.Path).ToArray();
            if (found.Count == 0)
            {
                Status("没有检测到已安装的 Java。留空时启动器会按游戏版本自动准备。");
                return;
            }
            // The lowest major that meets the version's need; an unknown major comes last.
            var pick = found.Where(java => java.Major >= required).OrderBy(java => java.Major).FirstOrDefault()
                ?? found.OrderByDescending(java => java.Major ?? 0).First();
            InstanceJavaPath.Text = pick.Path;
            Status($"检测到 {found.Count} 个 Java，已填入 {(pick.Major is { } major ? "Java " + major : pick.Path)}。点击「保存」后生效。");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            Status("检测 Java 失败。" + ErrorText(ex), true);
        }
        finally
        {
            DetectInstanceJavaButton.IsEnabled = !Busy;
        }
    }

    private void ChooseInstanceIconClicked(object sender, RoutedEventArgs e)
    {
        if (Current is not { } item) return;
        var dialog = new OpenFileDialog
        {
            Title = "选择实例图标",
            Filter = "图片|" + string.Join(";", ImageExtensions.Select(extension => "*" + extension))
        };
        if (dialog.ShowDialog(this) != true) return;
        if (LoadIconFile(dialog.FileName) is null)
        {
            Status("无法读取这张图片，请换一张 PNG 或 JPG。", true);
            return;
        }
        _pendingInstanceIcon = dialog.FileName;
        _pendingIconClear = false;
        ShowInstanceIcon(item);
    }

    private void ClearInstanceIconClicked(object sender, RoutedEventArgs e)
    {
        if (Current is not { } item) return;
        _pendingInstanceIcon = null;
        _pendingIconClear = item.Icon.Length > 0;
        ShowInstanceIcon(item);
    }

    /// <summary>An icon file goes once no instance names it any more.</summary>
    private void DeleteUnusedIcon(string icon)
    {
        if (icon.Length > 0 && !_data.Instances.Any(instance => instance.Icon == icon))
            TryDeleteFile(Path.Combine(InstanceIconFolder, icon));
    }

    private static void TryDeleteFile(string path)
    {
        try { File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { LauncherDiagnostics.Write("删除图标文件失败", ex); }
    }
}
