/*
 * Runs the per-instance tools: world backup pruning, instance snapshots, crash reports, log
 * packing, screenshots, storage, graphics profiles, the assistant, and crash telemetry. The
 * snapshot and log tasks first refuse a game directory that a running game uses. They then run on
 * a worker thread through `RunOperationAsync`, with `ReportFile` posting the current file to
 * `_progress`. Success is reported only when the worker sets its result variable, so a cancelled
 * or failed run stays silent here.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace IxmeTia;

// 实例工具：世界备份保留、快照、崩溃报告与日志、截图、存储、画质方案、智能助手，以及崩溃遥测。
public partial class MainWindow
{
    /// <summary>
    /// Keeps the newest retention backups of the world and deletes the rest. The backups are looked
    /// up in &lt;game&gt;/world-backups/&lt;world&gt;, where WorldState.BackupWorld writes them; this
    /// runs off the UI thread.
    /// </summary>
    private void RetainWorldBackups(WorldInfo world, int retention)
    {
        // Goes up two levels from the world folder. Example: "C:\g\saves\W\" is trimmed and gives
        // "C:\g\saves", and its parent "C:\g" is the game directory.
        var saves = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(Path.GetFullPath(world.Directory)));
        // No game directory exists when the saves folder is a root, so nothing is pruned.
        if (Path.GetDirectoryName(saves) is not { } directory) return;
        // Everything past the first `retention` listed backups is deleted. Example: with 5 backups
        // and a retention of 3, the last 2 listed are removed.
        foreach (var stale in WorldBackups.ListBackups(directory, world.Name).Skip(retention)) WorldBackups.Delete(stale);
    }

    /// <summary>
    /// 只报退出码和是否留下崩溃报告。远程关闭此功能或用户选了「从不发送」时不报；
    /// 不等待结果，失败只记进诊断日志。
    /// </summary>
    private void ReportCrashTelemetry(int exitCode, bool hasCrashReport)
    {
        // Only an explicit remote false blocks reporting, so a feed that has not been read yet
        // (null) does not stop it.
        if (_remoteFeatures?.CrashTelemetry == false || _data.ErrorReporting == "never") return;
        // The send is started and not awaited, and its failures are caught and logged inside.
        _ = SendCrashTelemetryAsync(_data.InstallationId, exitCode, hasCrashReport);
    }

    private async Task SendCrashTelemetryAsync(string installationId, int exitCode, bool hasCrashReport)
    {
        try
        {
            // The request is cancelled after 15 seconds or when the window closes, whichever comes
            // first.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
            timeout.CancelAfter(TimeSpan.FromSeconds(15));
            await AppFeed.ReportCrashAsync(installationId, exitCode, hasCrashReport, timeout.Token);
        }
        catch (Exception ex) when (ex is IOException or HttpRequestException or OperationCanceledException or JsonException or UnauthorizedAccessException)
        {
            LauncherDiagnostics.Write("崩溃遥测上报失败", ex);
        }
    }

    /// <summary>存档备份与启动保险卡片的「保存」：份数取自所选项的 Tag。</summary>
    private void SaveWorldBackupClicked(object sender, RoutedEventArgs e)
    {
        // An item whose Tag is not a number keeps the saved count.
        static int Count(ComboBox select, int saved)
            => (select.SelectedItem as ComboBoxItem)?.Tag is string tag && int.TryParse(tag, out var count) ? count : saved;
        // A single record carries both the backup and the snapshot settings, so one `Commit` saves
        // them together.
        var next = _data with
        {
            AutoWorldBackup = AutoWorldBackupCheckBox.IsChecked == true,
            WorldBackupRetention = Count(WorldBackupRetentionSelect, _data.WorldBackupRetention),
            SafetySnapshot = SafetySnapshotCheckBox.IsChecked == true,
            SafetySnapshotKeep = Count(SafetySnapshotKeepSelect, _data.SafetySnapshotKeep)
        };
        if (!Commit(next)) return;
        Status((next.AutoWorldBackup ? "已开启退出游戏后自动备份存档" : "已关闭自动备份存档")
            + $"，每个世界保留 {next.WorldBackupRetention} 份；启动保险{(next.SafetySnapshot ? $"保留 {next.SafetySnapshotKeep} 份" : "已关闭")}。");
    }

    /// <summary>Shows the file being zipped or unpacked in the status bar.</summary>
    private void ReportFile(string file) => Interlocked.Exchange(ref _progress, new GameProgress(file, 0, 0));

    private async void CreateSnapshotClicked(object sender, RoutedEventArgs e)
    {
        if (Current is not { } item) return;
        var directory = ActiveGameDirectory(item);
        if (IsGameDirectoryInUse(directory))
        {
            Status("请先退出游戏，再创建快照。", true);
            return;
        }
        InstanceSnapshot? snapshot = null;
        await RunOperationAsync("正在创建快照…",
            token => Task.Run(() => snapshot = InstanceSnapshots.Create(directory, ReportFile, token), token));
        if (snapshot is not null) Status($"已为「{item.Name}」创建快照 {snapshot.Label}（mods、config、options.txt）。");
    }

    private async void RestoreSnapshotClicked(object sender, RoutedEventArgs e)
    {
        // Busy is checked first so the choice dialog is not shown for nothing.
        if (Current is not { } item || Busy) return;
        var directory = ActiveGameDirectory(item);
        if (IsGameDirectoryInUse(directory))
        {
            Status("请先退出游戏，再恢复快照。", true);
            return;
        }
        var snapshots = InstanceSnapshots.List(directory);
        if (snapshots.Length == 0)
        {
            Status("此实例还没有快照，可先点「创建快照」。");
            return;
        }
        var window = new SnapshotWindow(snapshots) { Owner = this };
        if (window.ShowDialog() != true) return;
        var snapshot = window.Selected;
        var restored = false;
        await RunOperationAsync("正在恢复快照…", token => Task.Run(() =>
        {
            InstanceSnapshots.Restore(directory, snapshot, ReportFile, token);
            // This flag is set only after `Restore` returns, so a cancelled or failed restore
            // reports nothing.
            restored = true;
        }, token));
        if (restored) Status($"已把「{item.Name}」恢复到快照 {snapshot.Label}，存档不受影响。");
    }

    private void OpenSnapshotsWindowClicked(object sender, RoutedEventArgs e)
    {
        if (Current is not { } item) return;
        // The running check is passed as a delegate so the window can re-check each time it needs
        // to.
        new SnapshotsWindow(item, () => IsRunning(item)) { Owner = this }.ShowDialog();
    }

    private void CrashReportsClicked(object sender, RoutedEventArgs e)
    {
        if (Current is not { } item) return;
        new CrashReportWindow(ActiveGameDirectory(item)) { Owner = this }.ShowDialog();
    }

    private async void PackLogsClicked(object sender, RoutedEventArgs e)
    {
        if (Current is not { } item || Busy) return;
        var directory = ActiveGameDirectory(item);
        // The file check runs before the save dialog so an instance with no logs never asks for a
        // destination.
        if (LogPack.Files(directory).Length == 0)
        {
            Status("此实例还没有游戏日志或崩溃报告。");
            return;
        }
        var dialog = new SaveFileDialog
        {
            Title = "打包日志",
            Filter = "日志包 (*.zip)|*.zip",
            FileName = $"{item.Name}-日志-{DateTime.Now:yyyyMMdd-HHmmss}.zip"
        };
        if (dialog.ShowDialog(this) != true) return;
        var destination = dialog.FileName;
        var count = 0;
        await RunOperationAsync("正在打包日志…", token => Task.Run(() => count = LogPack.Write(directory, destination, token), token));
        // A count of zero means the packing was cancelled or failed, or wrote nothing, so no
        // result is shown.
        if (count == 0) return;
        Status($"已打包 {count} 份日志与崩溃报告（已去除用户路径与令牌）：{destination}");
        OpenLocationSelect(destination);
    }

    private void ScreenshotsClicked(object sender, RoutedEventArgs e)
    {
        // OpenLocation creates the folder first, so an instance without screenshots opens an empty one.
        if (Current is { } item) OpenLocation(Path.Combine(ActiveGameDirectory(item), "screenshots"));
    }

    /// <summary>存储占用统计的是整个启动器数据目录，与选中的实例无关。</summary>
    private void OpenStorageClicked(object sender, RoutedEventArgs e) => new StorageWindow { Owner = this }.ShowDialog();

    private void OpenGraphicsProfileClicked(object sender, RoutedEventArgs e)
    {
        if (Current is not { } item) return;
        var directory = ActiveGameDirectory(item);
        // The window polls these, so it locks its buttons while a game uses the folder.
        new GraphicsProfileWindow(item, directory,
            isGameRunning: () => IsGameDirectoryInUse(directory),
            downloadsAllowed: () => _data.DownloadsAllowed) { Owner = this }.ShowDialog();
    }

    private async void OpenAssistantClicked(object sender, RoutedEventArgs e)
    {
        if (Current is not { } item) return;
        var directory = ActiveGameDirectory(item);
        AssistantContext context;
        // The context counts mods, reads crash reports and the hardware, so it is built off the UI thread.
        try { context = await Task.Run(() => AssistantService.BuildContext(item, directory)); }
        catch (Exception ex) when (ex is System.Security.SecurityException or IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            Status("读取实例信息失败：" + ex.Message, true);
            return;
        }
        // Each assistant button reuses the window's own handler with fresh event arguments, so its
        // behaviour matches the normal buttons.
        var actions = new AssistantActions(
            () => OpenPreflightClicked(this, new RoutedEventArgs()),
            () => OpenConflictScanClicked(this, new RoutedEventArgs()),
            () => CrashReportsClicked(this, new RoutedEventArgs()),
            () => OpenGraphicsProfileClicked(this, new RoutedEventArgs()),
            () => _ = CreateSafetySnapshotNowAsync(),
            () => OpenGuardianSettingsClicked(this, new RoutedEventArgs()));
        new AssistantWindow(context, actions) { Owner = this }.ShowDialog();
    }

    /// <summary>助手里的「启动保险」：现在就给当前实例建一份 safety 快照，与启动前那份同前缀、同保留份数。</summary>
    private async Task CreateSafetySnapshotNowAsync()
    {
        if (Current is not { } item) return;
        var directory = ActiveGameDirectory(item);
        if (IsGameDirectoryInUse(directory))
        {
            Status("请先退出游戏，再创建启动保险快照。", true);
            return;
        }
        InstanceSnapshot? snapshot = null;
        // Built by `CreateSafetySnapshot` on a worker thread after the same in-use check as the
        // other snapshot tasks.
        await RunOperationAsync("正在创建启动保险快照…", token => Task.Run(() => snapshot = CreateSafetySnapshot(directory), token));
        if (snapshot is not null) Status($"已为「{item.Name}」创建启动保险快照 {snapshot.Label}。");
    }
}
