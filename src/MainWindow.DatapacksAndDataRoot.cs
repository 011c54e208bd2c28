/*
 * Handles several pages of the main window: copying a room invite, loading community stats on the
 * home page, managing a world's datapacks, moving or resetting the launcher's data directory, a
 * login check, and opening the translation-pack window. On the datapack page the flow runs from
 * instance picker to world picker to pack list; `_syncingDatapackPicker` mutes the selection
 * handlers while code refills the pickers. Every list refresh ends in `UpdateDatapackControls`,
 * and each edit goes through `EditableDatapackFiles`. Data-root changes record the new root
 * through `LauncherData`, then restart through a delayed shell command followed by `Close`.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Threading;
using CmlLib.Core;
using CmlLib.Core.Auth;
using CmlLib.Core.Installer.Forge;
using CmlLib.Core.ProcessBuilder;
using Microsoft.Web.WebView2.Core;

namespace IxmeTia;

public partial class MainWindow : Window
{
    // ---- 加入联机 ----

    private void CopyRoomInviteClicked(object sender, RoutedEventArgs e)
    {
        // An empty or missing room code means there is no room to invite to, so nothing is copied.
        if (_roomCode is not { Length: > 0 }) return;
        var instance = Current;
        // The version and loader suffix is added only when a current instance exists; otherwise
        // the invite carries just the room code and share link.
        var detail = instance is not null ? $"｜Minecraft {instance.Version} · {LoaderKey(instance)}" : "";
        var text = $"方境联机邀请｜房号 {_roomCode}{detail}\n" +
            $"加入方式：打开方境 → 侧栏「多人联机」→「加入房间」输入 {_roomCode} → 「校验并加入」\n" +
            $"房间页：{AppFeed.RoomShareUrl(_roomCode)}";
        try
        {
            // The system clipboard can be held by another process, and SetText then throws an
            // ExternalException; that case is reported rather than left to crash the handler.
            Clipboard.SetText(text);
            Status("已复制邀请文本（含房间分享链接）。", false);
        }
        catch (ExternalException)
        {
            Status("无法写入剪贴板，请手动复制房号。", true);
        }
    }

    // ---- 社区统计（首页） ----

    private async Task LoadCommunityStatsAsync()
    {
        // The flag keeps two loads from overlapping, and the lifetime check skips loading once the
        // window's lifetime token has been cancelled.
        if (_loadingCommunity || _lifetime.IsCancellationRequested) return;
        _loadingCommunity = true;
        try
        {
            var stats = await AppFeed.ReadStatsAsync(_lifetime.Token);
            // A null result leaves the card as it was, so the card stays hidden until one read
            // succeeds.
            if (stats is null) return;
            CommunityStatsText.Text = $"本周活跃玩家 {stats.ActiveWeek} · 今日活跃 {stats.ActiveToday} · " +
                $"在线联机房间 {stats.Rooms} · 累计安装 {stats.Installs}";
            CommunityStatsCard.Visibility = Visibility.Visible;
        }
        catch (Exception exception) when (
            exception is HttpRequestException or JsonException or InvalidDataException or OperationCanceledException) { }
        finally
        {
            // Network, JSON, data and cancellation failures are swallowed silently, leaving the
            // card unchanged. Resetting the flag in finally keeps a failed load from blocking
            // later ones.
            _loadingCommunity = false;
        }
    }

    private void DatapacksClicked(object sender, RoutedEventArgs e) => ShowDatapacks();

    /// <summary>
    /// The picker's SelectedValue is a Guid that is resolved back into `_data.Instances`; this
    /// yields null when nothing is selected or no instance has that id.
    /// </summary>
    private GameInstance? DatapackInstance => DatapackInstancePicker.SelectedValue is Guid id
        ? _data.Instances.Find(item => item.Id == id)
        : null;

    private string? DatapackWorld => DatapackWorldPicker.SelectedItem as string;

    private bool ViewingRemovedDatapacks => RemovedDatapacksCheck.IsChecked == true;

    private void ShowDatapacks(GameInstance? instance = null)
    {
        // Instance choice order: the one passed in, then the one already picked, then `Current`.
        var previous = instance ?? DatapackInstance ?? Current;
        ShowPage(DatapacksPage, DatapacksNav);
        // While this flag is set, the selection handlers return early, so refilling the picker
        // does not trigger refreshes; one refresh runs explicitly below instead.
        _syncingDatapackPicker = true;
        DatapackInstancePicker.ItemsSource = _data.Instances.ToArray();
        // Matching is by Id because the picker gets a fresh array. With no match it falls back to
        // the first instance, or null when there are none.
        DatapackInstancePicker.SelectedItem = _data.Instances.FirstOrDefault(item => item.Id == previous?.Id)
            ?? _data.Instances.FirstOrDefault();
        // The page always opens on the active (not removed) pack view.
        RemovedDatapacksCheck.IsChecked = false;
        _syncingDatapackPicker = false;
        // Worlds are refreshed before packs because `RefreshLocalDatapacks` reads the selected
        // world.
        RefreshDatapackWorlds();
        RefreshLocalDatapacks();
    }

    private void DatapackInstanceChanged(object sender, SelectionChangedEventArgs e)
    {
        // Changes made by code while the pickers are being filled are ignored here.
        if (_syncingDatapackPicker) return;
        RefreshDatapackWorlds();
        RefreshLocalDatapacks();
    }

    private void DatapackWorldChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_syncingDatapackPicker) return;
        RefreshLocalDatapacks();
    }

    private void DatapackViewChanged(object sender, RoutedEventArgs e)
    {
        if (_syncingDatapackPicker) return;
        RefreshLocalDatapacks();
    }

    private void RefreshDatapacksClicked(object sender, RoutedEventArgs e)
    {
        // A manual refresh also rereads the saves folder, so worlds created since the page opened
        // appear.
        RefreshDatapackWorlds();
        RefreshLocalDatapacks();
    }

    private void RefreshDatapackWorlds()
    {
        _syncingDatapackPicker = true;
        // The previous world name is kept so that switching instances keeps the same world
        // selected when a save with exactly that name (ordinal compare) exists there.
        var previous = DatapackWorld;
        // Worlds come from the active game directory, which may be shared with other instances and
        // differ from the instance's own directory.
        var worlds = DatapackInstance is { } instance ? ListWorlds(ActiveGameDirectory(instance)) : [];
        DatapackWorldPicker.ItemsSource = worlds;
        DatapackWorldPicker.SelectedItem = worlds.Contains(previous, StringComparer.Ordinal)
            ? previous
            : worlds.FirstOrDefault();
        _syncingDatapackPicker = false;
    }

    /// <summary>
    /// Every subdirectory of `saves` counts as a world, sorted case-insensitively in the current
    /// culture. A missing folder or an IO or access error gives an empty list instead of an error.
    /// </summary>
    private static string[] ListWorlds(string gameDirectory)
    {
        try
        {
            string saves = Path.Combine(gameDirectory, "saves");
            return Directory.Exists(saves)
                ? [.. Directory.EnumerateDirectories(saves)
                    .Select(Path.GetFileName)
                    .Where(name => name is not null)
                    .Cast<string>()
                    .OrderBy(name => name, StringComparer.CurrentCultureIgnoreCase)]
                : [];
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    /// <summary>
    /// Returns null unless both an instance and a world are selected; otherwise points at
    /// `saves/&lt;world&gt;/datapacks` under the active game directory.
    /// </summary>
    private LocalPacks? GetDatapackFiles()
    {
        if (DatapackInstance is not { } instance || DatapackWorld is not { } world) return null;
        return new(ActiveGameDirectory(instance), Path.Combine("saves", world, "datapacks"));
    }

    private void RefreshLocalDatapacks()
    {
        // Guards against calls that arrive before the list control exists.
        if (DatapackList is null) return;
        // The list is cleared first, so a failed read shows an empty list with an error instead of
        // stale entries.
        _localDatapacks = [];
        string? readError = null;
        var files = GetDatapackFiles();
        if (files is not null)
        {
            try { _localDatapacks = files.Read(ViewingRemovedDatapacks, false); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                readError = "无法读取数据包目录。" + ErrorText(exception);
            }
        }
        DatapackList.ItemsSource = _localDatapacks;
        // Summary priority: read error first, then no instance, then no world, then an empty
        // folder (worded per view), otherwise the item count.
        DatapackSummary.Text = readError ?? (DatapackInstance is null ? "请先创建实例。"
            : DatapackWorld is null ? "此实例暂无存档。创建世界后即可管理其数据包。"
            : _localDatapacks.Length == 0 ? ViewingRemovedDatapacks ? "没有已移出的数据包。" : "此存档暂无数据包。可导入 ZIP。"
            : $"共 {_localDatapacks.Length} 项");
        UpdateDatapackControls();
    }

    /// <summary>
    /// True only while a game runs from this instance's active directory.
    /// </summary>
    private bool DatapackDirectoryInUse()
        => DatapackInstance is { } instance && IsGameDirectoryInUse(ActiveGameDirectory(instance));

    private void UpdateDatapackControls()
    {
        if (DatapackList is null) return;
        var instance = DatapackInstance;
        bool locked = instance is not null && DatapackDirectoryInUse();
        // Editing needs an instance and a world, no running game on the directory, and no other
        // operation in progress.
        bool editable = instance is not null && DatapackWorld is not null && !locked && !Busy;
        bool removedView = ViewingRemovedDatapacks;
        // The selected items are taken as an array so the Move Out and Restore buttons depend on
        // the selection count.
        var selected = DatapackList.SelectedItems.Cast<LocalPack>().ToArray();
        DatapackInstancePicker.IsEnabled = !Busy && DatapackInstancePicker.Items.Count > 0;
        DatapackWorldPicker.IsEnabled = !Busy && DatapackWorldPicker.Items.Count > 0;
        ImportDatapacksButton.IsEnabled = editable && !removedView;
        OpenDatapackFolderButton.IsEnabled = instance is not null && DatapackWorld is not null;
        RefreshDatapacksButton.IsEnabled = instance is not null;
        RemovedDatapacksCheck.IsEnabled = instance is not null && DatapackWorld is not null;
        // The removed view swaps the normal action panel for a single Restore button.
        ActiveDatapackActions.Visibility = removedView ? Visibility.Collapsed : Visibility.Visible;
        RestoreDatapacksButton.Visibility = removedView ? Visibility.Visible : Visibility.Collapsed;
        MoveOutDatapacksButton.IsEnabled = editable && selected.Length > 0;
        RestoreDatapacksButton.IsEnabled = editable && selected.Length > 0;
        var files = GetDatapackFiles();
        // The shown path follows the view: the removed-packs folder or the active one.
        DatapackDirectoryPath.Text = (removedView ? files?.RemovedDirectory : files?.ActiveDirectory) ?? "";
        // The directory counts as shared when the active directory differs from the instance's own
        // GameDirectory (case-insensitive).
        bool shared = instance is not null
            && !instance.GameDirectory.Equals(ActiveGameDirectory(instance), StringComparison.OrdinalIgnoreCase);
        // Both notices can appear together, e.g. a shared directory while the game runs gives both
        // sentences.
        DatapackDirectoryNotice.Text = (shared ? "共享目录。改动会影响使用此目录的其他实例。" : "")
            + (locked ? " 游戏正在运行，退出后可修改。" : "");
        DatapackDirectoryNotice.Visibility = shared || locked ? Visibility.Visible : Visibility.Collapsed;
    }

    private void DatapackSelectionChanged(object sender, SelectionChangedEventArgs e)
        => UpdateDatapackControls();

    /// <summary>
    /// Applies the same busy and running checks as the buttons and returns the pack files only when
    /// editing is allowed right now.
    /// </summary>
    private LocalPacks? EditableDatapackFiles()
        => !Busy && GetDatapackFiles() is { } files && !DatapackDirectoryInUse() ? files : null;

    private async void ImportDatapacksClicked(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "导入数据包",
            Filter = "ZIP 压缩包|*.zip",
            Multiselect = true
        };
        // Editability is checked before the modal dialog and again after it closes, because the
        // game may have started or another operation begun meanwhile; the second result is the one
        // used.
        if (EditableDatapackFiles() is null || dialog.ShowDialog(this) != true
            || EditableDatapackFiles() is not { } current)
            return;
        await RunOperationAsync("正在导入数据包…",
            token => ImportDatapackPathsAsync(current, dialog.FileNames, token));
    }

    private void DatapacksDragOver(object sender, DragEventArgs e)
    {
        // Only file drops are accepted, shown with the copy cursor.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private async void DatapacksDropped(object sender, DragEventArgs e)
    {
        // An empty drop or one made while editing is blocked is ignored.
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] { Length: > 0 } paths
            || EditableDatapackFiles() is not { } files)
            return;
        await RunOperationAsync("正在导入数据包…",
            token => ImportDatapackPathsAsync(files, paths, token));
    }

    /// <summary>
    /// Each source is imported on its own. A bad ZIP or IO error is recorded and the loop
    /// continues, while cancellation stops the loop and skips the result message.
    /// </summary>
    private async Task ImportDatapackPathsAsync(LocalPacks files,
        IEnumerable<string> sources, CancellationToken token)
    {
        int imported = 0;
        var problems = new List<string>();
        try
        {
            foreach (string source in sources)
            {
                token.ThrowIfCancellationRequested();
                try
                {
                    await files.ImportAsync(source, shaders: false, token);
                    imported++;
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                    or InvalidDataException)
                {
                    problems.Add(Path.GetFileName(source) + "：" + ErrorText(exception));
                }
            }
        }
        finally
        {
            // Imports land in the active folder. When the removed view is showing, unchecking the
            // box raises `DatapackViewChanged`, which refreshes; otherwise the list is refreshed
            // directly.
            if (ViewingRemovedDatapacks) RemovedDatapacksCheck.IsChecked = false;
            else RefreshLocalDatapacks();
        }
        // E.g. three files with one failing gives "已导入 2 项，1 项未完成。" followed by that file's name
        // and error.
        ShowDatapackResult($"已导入 {imported} 项", problems);
    }

    private void MoveOutDatapacksClicked(object sender, RoutedEventArgs e)
        => ChangeSelectedDatapacks("移出", removed: false, static (files, pack) => files.MoveOut(pack));

    private void RestoreDatapacksClicked(object sender, RoutedEventArgs e)
        => ChangeSelectedDatapacks("恢复", removed: true, static (files, pack) => files.Restore(pack));

    private void ChangeSelectedDatapacks(string action, bool removed, Action<LocalPacks, LocalPack> change)
    {
        // The action must match the current view, so a click meant for the other view does
        // nothing; the editability check is repeated here as well.
        if (ViewingRemovedDatapacks != removed || EditableDatapackFiles() is not { } files) return;
        int changed = 0;
        var problems = new List<string>();
        // The selection is copied before any file moves, and the list is refreshed once after all
        // of them.
        foreach (var pack in DatapackList.SelectedItems.Cast<LocalPack>().ToArray())
        {
            try { change(files, pack); changed++; }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                problems.Add(pack.FileName + "：" + ErrorText(exception));
            }
        }
        RefreshLocalDatapacks();
        ShowDatapackResult($"已{action} {changed} 项", problems);
    }

    private void OpenDatapackFolderClicked(object sender, RoutedEventArgs e)
    {
        if (GetDatapackFiles() is { } files)
            OpenLocation(ViewingRemovedDatapacks ? files.RemovedDirectory : files.ActiveDirectory);
    }

    /// <summary>
    /// Only the first problem is spelled out; the rest show only in the count.
    /// </summary>
    private void ShowDatapackResult(string result, List<string> problems)
        => Status(problems.Count == 0 ? result + "。" : $"{result}，{problems.Count} 项未完成。{problems[0]}", problems.Count > 0);

    // ---- 数据目录设置 ----

    private void UpdateDataRootUi()
    {
        // Reads the current state from `LauncherData` each time, so calling it again after a
        // change updates the page.
        DataRootPath.Text = LauncherData.Root;
        DataRootPath.ToolTip = LauncherData.Root;
        // The portable button is disabled once portable mode is active.
        TogglePortableButton.Content = LauncherData.IsPortable ? "已是便携模式" : "切换到便携模式";
        TogglePortableButton.IsEnabled = !LauncherData.IsPortable;
        // Reset is possible when a custom-root pointer exists, or when a portable marker exists
        // while portable mode is not in effect.
        ResetDataRootButton.IsEnabled = File.Exists(LauncherData.DataRootPointer) ||
            (File.Exists(LauncherData.PortableMarker) && !LauncherData.IsPortable);
    }

    private void OpenDataRootClicked(object sender, RoutedEventArgs e)
        => OpenLocation(LauncherData.Root);

    private async void ChangeDataRootClicked(object sender, RoutedEventArgs e)
    {
        // Changing the root is refused while any tracked game process is still running.
        if (_running.Values.Any(game => !game.Process.HasExited))
        {
            Status("请先退出正在运行的游戏，再更改数据目录。", true);
            return;
        }
        using var dialog = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = "选择启动器数据目录（实例、下载的游戏文件都会保存在这里）",
            UseDescriptionForTitle = true,
            ShowNewFolderButton = true,
            SelectedPath = LauncherData.Root
        };

        if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
        // The chosen path is made absolute and compared case-insensitively, so picking the current
        // root changes nothing.
        string target = Path.GetFullPath(dialog.SelectedPath);
        if (target.Equals(LauncherData.Root, StringComparison.OrdinalIgnoreCase))
        {
            Status("新目录与当前数据目录相同。", false);
            return;
        }
        // A folder that already holds `launcher.json` is refused.
        if (File.Exists(Path.Combine(target, "launcher.json")))
        {
            MessageBox.Show(this, "目标目录已包含另一个启动器数据（launcher.json），请选择空目录。", "更改数据目录", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var answer = MessageBox.Show(this,
            "将切换到数据目录：\n" + target + "\n\n是否把现有数据迁移过去？\n\n" +
            "是：迁移现有数据到新目录并重启\n" +
            "否：仅切换（旧数据留在原目录，可手动搬回）",
            "更改数据目录", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        // Cancel aborts; Yes migrates and restarts; No only records the new root.
        if (answer == MessageBoxResult.Cancel) return;

        // The button stays disabled during a migration so a second one cannot start.
        ChangeDataRootButton.IsEnabled = false;
        try
        {
            if (answer == MessageBoxResult.Yes)
            {
                // The copy runs on a pool thread so the window stays responsive.
                await Task.Run(() => MoveDataDirectory(LauncherData.Root, target));
                Status("数据已迁移到新目录。", false);
            }
            // The new root is recorded after migration, so if the move throws, the pointer still
            // names the old root. After a move the old folder is emptied: restart without asking.
            LauncherData.SetCustomRoot(target);
            if (answer == MessageBoxResult.Yes || MessageBox.Show(this, "数据目录已更新，需要重启启动器生效。现在重启吗？", "更改数据目录",
                MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                RestartLauncher();
            else
                UpdateDataRootUi();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Copy and pointer failures land here, with the old root still recorded.
            Status("切换数据目录失败：" + exception.Message, true);
        }
        finally
        {
            ChangeDataRootButton.IsEnabled = true;
        }
    }

    private void TogglePortableClicked(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(this, "切换到便携模式后，启动器数据将保存在 exe 所在目录：\n" +
            LauncherData.ExecutableDirectory + "\n\n" +
            "现有数据仍在当前目录，可先用「更改数据目录」迁移过来。是否继续（将重启启动器）？",
            "便携模式", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        try
        {
            // The marker is an empty file next to the executable; the custom pointer is cleared so
            // it does not override the marker after the restart.
            File.WriteAllText(LauncherData.PortableMarker, "");
            LauncherData.SetCustomRoot(null);
            RestartLauncher();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            Status("切换到便携模式失败：" + exception.Message, true);
        }
    }

    private void ResetDataRootClicked(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(this, "恢复默认数据目录规则（优先跟随 exe 所在目录；已有本机用户数据则继续使用原目录）。\n\n将重启启动器生效，是否继续？",
            "恢复默认数据目录", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        try
        {
            // Both the pointer and the portable marker are removed, so the default rule applies
            // after the restart.
            LauncherData.SetCustomRoot(null);
            if (File.Exists(LauncherData.PortableMarker))
                File.Delete(LauncherData.PortableMarker);
            RestartLauncher();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            Status("恢复默认数据目录失败：" + exception.Message, true);
        }
    }

    private static void MoveDataDirectory(string source, string target)
    {
        Directory.CreateDirectory(target);
        // Only entries that were fully copied are listed here for deletion afterward.
        var copied = new List<string>();
        // launcher.json goes last, so the target of a failed move is not refused as another
        // launcher's folder on a retry.
        foreach (var entry in Directory.EnumerateFileSystemEntries(source)
                     .OrderBy(entry => Path.GetFileName(entry).Equals("launcher.json", StringComparison.OrdinalIgnoreCase)))
        {
            string name = Path.GetFileName(entry);
            // The lock file stays behind because this process still holds it open; every other
            // entry but the new folder is moved.
            if (name.Equals("launcher.lock", StringComparison.OrdinalIgnoreCase)) continue; // 当前进程仍持有锁
            // A new folder chosen inside the old one is not moved into itself; one deeper inside
            // an entry cannot be copied into it.
            if (entry.Equals(target, StringComparison.OrdinalIgnoreCase)) continue;
            // E.g. with old root C:\L, a target of C:\L\new equals an entry and is skipped above,
            // but C:\L\games\new lies inside entry C:\L\games and throws. Entries copied before
            // the throw stay in the target, and no original has been deleted yet.
            if (target.StartsWith(entry + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new IOException("新数据目录不能位于旧数据目录的子文件夹中。");
            string destination = Path.Combine(target, name);
            if (Directory.Exists(entry))
            {
                // Every entry is copied first, over what a failed earlier move left in the target;
                // a failure midway leaves the old folder whole.
                CopyDirectory(entry, destination);
            }
            else
            {
                // A same-named file in the target is replaced.
                File.Copy(entry, destination, overwrite: true);
            }
            copied.Add(entry);
        }
        // The originals are removed only after every entry reached the new folder; one that
        // cannot be removed (still open) stays behind, its copy already in the new folder.
        foreach (var entry in copied)
        {
            try
            {
                if (Directory.Exists(entry)) Directory.Delete(entry, recursive: true);
                else File.Delete(entry);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Copies recursively, overwriting same-named files; empty subfolders are recreated too.
    /// </summary>
    private static void CopyDirectory(string source, string target)
    {
        Directory.CreateDirectory(target);
        foreach (var file in Directory.EnumerateFiles(source))
            File.Copy(file, Path.Combine(target, Path.GetFileName(file)), overwrite: true);
        foreach (var directory in Directory.EnumerateDirectories(source))
            CopyDirectory(directory, Path.Combine(target, Path.GetFileName(directory)));
    }

    /// <summary>
    /// Starts a hidden cmd that waits two seconds before launching the executable again, so the new
    /// copy starts after this window has closed.
    /// </summary>
    private void RestartLauncher()
    {
        string? program = Environment.ProcessPath;
        // With no known executable path, the window just closes without restarting.
        if (program is not null)
        {
            try
            {
                Process.Start(new ProcessStartInfo("cmd.exe", $"/c timeout /t 2 /nobreak >nul & start \"\" \"{program}\"")
                {
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    WindowStyle = ProcessWindowStyle.Hidden
                });
            }
            catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException)
            {
                Status("自动重启失败，请手动重新打开启动器。", true);
                // A failed start returns before Close, so the launcher stays open.
                return;
            }
        }
        Close();
    }

    // ---- 登录诊断 ----

    private async void LoginDiagnosisClicked(object sender, RoutedEventArgs e)
    {
        // The button stays disabled until the check finishes, so checks cannot overlap.
        LoginDiagnosisButton.IsEnabled = false;
        Status("正在检查登录环境…", false);
        try
        {
            var lines = new List<string>();
            var launch = _data.Launch;
            // 账户
            switch (launch.Account)
            {
                case AccountMode.Offline:
                    // Shows the name when `ValidOfflineName` accepts it, otherwise a hint with the
                    // allowed length and characters.
                    lines.Add(LaunchSettings.ValidOfflineName(launch.OfflineName) ? "✓ 离线账号：" + launch.OfflineName : "✗ 离线用户名无效（需 3–16 位英文、数字或下划线）。");
                    break;
                case AccountMode.Microsoft:
                    // A null game session means no launch authorization has been obtained yet.
                    lines.Add(_userAccount.GetGameSession() is null ? "⚠ 正版账号：尚未授权启动，请点击「通过 user 登录」完成授权。" : "✓ 正版账号：已有有效的启动授权。");
                    break;
                case AccountMode.Demo:
                    lines.Add("✓ 试玩模式：使用 Minecraft 内置试玩世界。");
                    break;
            }
            // 第三方登录
            var third = _data.ThirdParty;
            // The built-in skin site with a profile is checked first, before the Enabled flag.
            if (third.ApiRoot == SkinSiteApiRoot && third.HasProfile)
                lines.Add("✓ 方境皮肤站角色：" + third.ProfileName);
            else if (!third.Enabled) lines.Add("· 外置登录未启用（使用离线皮肤或原版账号）。");
            else if (!third.HasProfile) lines.Add("✗ 外置登录已启用但没有角色信息，请重新登录。");
            else if (third.AccessTokenEncrypted.Length == 0) lines.Add("✗ 外置登录凭证缺失，请重新登录。");
            else lines.Add($"✓ 外置登录：{third.ProfileName}（{new Uri(third.ApiRoot).Host}）");
            lines.Add("");
            lines.Add("网络与时钟：");
            // Both endpoints are checked at the same time. Each check turns its own failures into
            // a line, so WhenAll returns one line per endpoint.
            var checks = await Task.WhenAll(new[] { "https://api.mirror.example/Minecraft/", "https://auth-portal.example/" }
                .Select(CheckLoginEndpointAsync));
            lines.AddRange(checks);
            MessageBox.Show(this, string.Join(Environment.NewLine, lines), "登录诊断", MessageBoxButton.OK, MessageBoxImage.Information);
            Status("登录诊断完成。", false);
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or UriFormatException)
        {
            Status("登录诊断失败：" + exception.Message, true);
        }
        finally
        {
            LoginDiagnosisButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Uses a fresh client with an 8-second timeout and reads only the headers, since the status
    /// and Date header are all it needs.
    /// </summary>
    private static async Task<string> CheckLoginEndpointAsync(string url)
    {
        string host = new Uri(url).Host;
        try
        {
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            string result = $"✓ {host} 可访问（HTTP {(int)response.StatusCode}）";
            // Skew is the absolute gap between the server's Date header and local UTC; e.g. server
            // 10:00 and local 10:07 give 7 minutes, which exceeds the 5-minute limit and adds a
            // warning.
            if (response.Headers.Date is { } serverTime && (serverTime - DateTimeOffset.UtcNow).Duration() is var skew && skew > TimeSpan.FromMinutes(5))
                result += $"；系统时钟偏差约 {skew.TotalMinutes:0} 分钟，登录可能失败，请校准时间";
            return result;
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
        {
            // Only the exception type name is shown, e.g. for a timeout or a failed connection.
            return $"✗ {host} 无法访问（{exception.GetType().Name}）";
        }
    }

    private void OpenI18nClicked(object sender, RoutedEventArgs e)
    {
        // Works on the current instance only.
        if (Current is not { } instance) return;
        string dir = ActiveGameDirectory(instance);
        // Refused while a game runs from this directory.
        if (IsGameDirectoryInUse(dir)) { Status("游戏正在运行，请退出后再安装或卸载汉化包。", true); return; }
        // The window opens modally, owned by this one.
        new I18nWindow(instance.Name, dir) { Owner = this }.ShowDialog();
    }
}
