/*
 * Handles the main window's game-session actions: exporting and incrementally updating modpacks,
 * launching and installing instances, and reacting when a game process exits. It also runs the
 * parental ("guardian") play-time reminders, the shutdown grace period, safety-snapshot rollback
 * after abnormal exits, and cloud-sync status. Long tasks go through RunOperationAsync, which
 * holds one cancellable operation at a time in _operation, linked to _lifetime, and shows
 * progress. OnGameExited is the central exit path: it clears the _running entry, records play time
 * and stats, and then updates crash streaks, rollback prompts and status text. _running,
 * _crashStreak, _safetySnapshots and the play-reminder fields are shared between these handlers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;

namespace IxmeTia;

public partial class MainWindow : Window
{
    /// <summary>
    /// Exports the current instance as a modpack. It refuses if the instance is not installed or
    /// its directory is in use, then asks for a destination and format.
    /// </summary>
    private async void ExportModpackClicked(object sender, RoutedEventArgs e)
    {
        var item = Current;
        if (item == null)
        {
            return;
        }
        if (!item.IsInstalled)
        {
            Status("请先安装此实例，再导出整合包。", true);
            return;
        }
        if (IsGameDirectoryInUse(ActiveGameDirectory(item)))
        {
            Status("请先退出正在使用此目录的游戏，再导出整合包。", true);
            return;
        }
        var dialog = new SaveFileDialog
        {
            Title = "导出整合包",
            Filter = "Modrinth 整合包 (*.mrpack)|*.mrpack|CurseForge 整合包 (*.zip)|*.zip|MultiMC 整合包 (*.zip)|*.zip",
            FilterIndex = 1,
            FileName = item.Name + ".mrpack"
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }
        // FilterIndex is 1-based: the second filter is CurseForge, the third is MultiMC, and any
        // other value falls back to Mrpack.
        var format = dialog.FilterIndex switch
        {
            2 => ModpackExportFormat.CurseForge,
            3 => ModpackExportFormat.MultiMc,
            _ => ModpackExportFormat.Mrpack,
        };
        var envFormat = Environment.GetEnvironmentVariable("IXMETIA_EXPORT_FORMAT");
        if (!string.IsNullOrEmpty(envFormat))
        {
            // A "curseforge", "cf", "multimc" or "mmc" value switches the destination extension to
            // .zip; any other non-empty value switches it to .mrpack. The written file name then
            // matches the format chosen below.
            var zip = envFormat!.ToLowerInvariant() is "curseforge" or "cf" or "multimc" or "mmc";
            dialog.FilterIndex = zip ? 2 : 1;
            dialog.FileName = Path.ChangeExtension(dialog.FileName, zip ? ".zip" : ".mrpack");
        }
        var envOverride = Environment.GetEnvironmentVariable("IXMETIA_EXPORT_FORMAT");
        if (!string.IsNullOrEmpty(envOverride))
        {
            // When IXMETIA_EXPORT_FORMAT is set, it replaces the format picked in the dialog.
            // Unknown non-empty values become Mrpack.
            format = envOverride!.ToLowerInvariant() switch
            {
                "curseforge" or "cf" => ModpackExportFormat.CurseForge,
                "multimc" or "mmc" => ModpackExportFormat.MultiMc,
                _ => ModpackExportFormat.Mrpack,
            };
        }
        // Gives a MultiMC export a .zip ending even if the typed name lacks one; for example
        // "Pack.mrpack" becomes "Pack.mrpack.zip".
        if (format == ModpackExportFormat.MultiMc && !dialog.FileName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
        {
            dialog.FileName += ".zip";
        }
        var destination = dialog.FileName;
        ModpackExportResult? result = null;
        // result stays null if RunOperationAsync returned early because it was busy, or if the
        // export was cancelled or threw. Nothing more is reported in those cases.
        await RunOperationAsync("正在导出整合包…", async token => result = await ExportModpackAsync(item, destination, format, token));
        if (result == null)
        {
            return;
        }
        Status(result.Summary, false);
        // Self-check warnings do not fail the export. They are shown in one dialog after the
        // summary status.
        if (result.Warnings.Length > 0)
        {
            MessageBox.Show(this, "导出完成，但自检发现以下问题：\n\n" + string.Join("\n", result.Warnings), "导出整合包", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Updates the current instance from a newer .mrpack. The pack's manifest is read and checked
    /// before any download work starts.
    /// </summary>
    private async void UpdateModpackClicked(object sender, RoutedEventArgs e)
    {
        var item = Current;
        // Busy is checked here because RunOperationAsync would otherwise return silently after the
        // user had already gone through the dialogs.
        if (item == null || Busy)
        {
            return;
        }
        var directory = ActiveGameDirectory(item);
        if (IsGameDirectoryInUse(directory))
        {
            Status("请先退出正在使用此目录的游戏，再更新整合包。", true);
            return;
        }
        var dialog = new OpenFileDialog
        {
            Title = "选择新版整合包",
            Filter = "Modrinth 整合包|*.mrpack"
        };
        ModpackManifest manifest;
        string minecraft;
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }
        try
        {
            manifest = ModpackImport.ReadManifest(dialog.FileName);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or JsonException)
        {
            Status("无法读取整合包：" + ex.Message, true);
            return;
        }
        // A manifest without a "minecraft" dependency gives an empty string, which cancels the
        // update unless the instance version is also empty.
        minecraft = manifest.Dependencies.GetValueOrDefault("minecraft", "");
        if (!minecraft.Equals(item.Version, StringComparison.OrdinalIgnoreCase))
        {
            Status($"新版整合包面向 Minecraft {minecraft}，与实例版本 {item.Version} 不一致，已取消更新。", true);
            return;
        }
        if (MessageBox.Show(this, $"用「{manifest.Name} v{manifest.VersionId}」增量更新当前实例？\n" +
            "只下载内容有变化的文件，不会删除你额外添加的 Mod 和存档。", "更新整合包", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
        {
            return;
        }
        // The dialog itself is passed on so UpdateModpackAsync can read the chosen file path.
        await RunOperationAsync("正在增量更新「" + item.Name + "」…", token => UpdateModpackAsync(dialog, item, token));
    }

    /// <summary>
    /// Saves the new settings first and swaps them into _data only if saving succeeds. On an
    /// IOException or UnauthorizedAccessException, _data keeps its previous value and false is
    /// returned.
    /// </summary>
    private bool Commit(LauncherData next)
    {
        try { next.Save(); _data = next; return true; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Status("无法保存设置。" + ErrorText(ex), true); return false; }
    }

    /// <summary>
    /// With an instance selected this launches it; with none selected it opens the version list for
    /// creating one.
    /// </summary>
    private async void HomeActionClicked(object sender, RoutedEventArgs e)
    {
        if (Current != null)
        {
            await RunGameAsync(Current, true);
        }
        else
        {
            ShowVersionsForNewInstance();
        }
    }

    private async void LaunchClicked(object sender, RoutedEventArgs e)
    {
        if (Current != null)
        {
            await RunGameAsync(Current, true);
        }
    }

    /// <summary>
    /// Passing false to RunGameAsync installs the instance without launching it.
    /// </summary>
    private async void InstallClicked(object sender, RoutedEventArgs e)
    {
        if (Current != null)
        {
            await RunGameAsync(Current, false);
        }
    }

    /// <summary>
    /// An instance counts as running only while it has a _running entry whose process has not
    /// exited.
    /// </summary>
    private bool IsRunning(GameInstance item) => _running.TryGetValue(item.Id, out var game) && !game.Process.HasExited;

    /// <summary>
    /// While a game runs, the directory it was started with takes precedence over the directory
    /// resolved from current settings.
    /// </summary>
    private string ActiveGameDirectory(GameInstance item)
        => _running.TryGetValue(item.Id, out var game) ? game.Directory : ResolveGameDirectory(item);

    /// <summary>
    /// Runs when a launched game process ends. It clears the session, records play time, updates
    /// crash bookkeeping and prompts, and finally reports the exit.
    /// </summary>
    private void OnGameExited(GameInstance item, RunningGame game, DateTime started)
    {
        // The exit code is read before the process is disposed further down.
        var code = game.Process.ExitCode;
        // The entry is removed only if it is still this game object, so a newer launch of the same
        // instance that replaced it keeps its entry.
        if (_running.TryGetValue(item.Id, out var current) && current == game)
        {
            _running.Remove(item.Id);
        }
        if (_playReminderInstanceId == item.Id)
        {
            StopPlayReminderSession();
        }
        game.Process.Dispose();
        // During shutdown the exit is only cleaned up; no UI, play-time or crash handling follows.
        if (_lifetime.IsCancellationRequested)
        {
            return;
        }
        if (_hiddenForGame == item.Id)
        {
            _hiddenForGame = null;
            if (!IsVisible)
            {
                Show();
            }
            WindowActivation.BringIntoView(this);
        }
        var visible = Current;
        if (visible?.Id == item.Id)
        {
            HomeInstanceDetail.Text = InstanceSubtitle.Text = visible.VersionLabel + "  ·  " + InstanceStatus(visible);
        }
        // 游玩计时以启动器托管的这次进程为准。
        var minutes = (int)Math.Round((DateTime.UtcNow - started).TotalMinutes);
        if (minutes >= 1)
        {
            var saved = _data.Instances.Find(instance => instance.Id == item.Id);
            if (saved != null)
            {
                ReplaceInstance(saved with { PlayMinutes = saved.PlayMinutes + minutes });
            }
        }
        var crashed = code != 0 && CrashDiagnosis.HasRecentCrashReport(game.Directory, started);
        // Math.Max keeps the recorded minutes from going negative if the clock went backwards
        // during the session.
        PlayStats.RecordSession(item, started.ToUniversalTime(), Math.Max(0, minutes), code, crashed);
        // 青少年守护：统计今日游玩时长、休息提醒（不影响崩溃/启动保险流程）。
        var guardian = GuardianControls.Load();
        if (guardian.Enabled)
        {
            GuardianControls.RecordSession(Math.Max(0, minutes));
            if (guardian.ReminderMinutes > 0 && minutes >= guardian.ReminderMinutes)
            {
                Status($"已游玩 {minutes} 分钟，家长模式提醒：注意休息。", false);
            }
            UpdateGuardianStatus();
        }
        if (code != 0)
        {
            // Each non-zero exit adds one to the instance's streak, starting at 1; a clean exit
            // resets it to 0. The streak feeds the rollback prompt's wording.
            var streak = _crashStreak.TryGetValue(item.Id, out var before) ? before + 1 : 1;
            _crashStreak[item.Id] = streak;
            PromptSafetyRollback(item, game.Directory, streak);
        }
        else
        {
            _crashStreak[item.Id] = 0;
        }
        // Completes a pending bisect wait, if one exists, with the exit code and crash-report
        // flag.
        _bisectExit?.TrySetResult((code, crashed));
        AutoBackupWorldsAsync(game.Directory);
        UpdateControls();
        if (code != 0)
        {
            ReportCrashTelemetry(code, CrashDiagnosis.HasRecentCrashReport(game.Directory, started));
        }
        // While another operation is running, its status text is left in place instead of showing
        // the exit message.
        if (!Busy)
        {
            var text = code == 0
                ? $"「{item.Name}」已退出。本次游玩 {minutes} 分钟。"
                : GameExitMessage(item, game.Directory, started, code);
            Status(text, code != 0);
        }
    }

    /// <summary>
    /// Snapshots today's guardian minutes at launch, so each tick computes today's total as that
    /// base plus the session length. The counters and flags are reset for the new session.
    /// </summary>
    private void StartPlayReminderSession(GameInstance item)
    {
        try
        {
            StopPlayReminderSession();
            _playReminderInstanceId = item.Id;
            _playReminderStarted = DateTime.UtcNow;
            _playReminderBaseMinutes = GuardianControls.TodayMinutes();
            _playRemindersShown = 0;
            _playLimit80Shown = false;
            _playLimit100Shown = false;
            _playReminderTimer.Start();
        }
        catch (Exception ex)
        {
            LauncherDiagnostics.Write("启动游玩时长提醒失败", ex);
        }
    }

    /// <summary>
    /// Resets every reminder field, even if stopping the timer throws, so a stale instance id
    /// cannot keep the session alive.
    /// </summary>
    private void StopPlayReminderSession()
    {
        try { _playReminderTimer.Stop(); }
        catch (Exception ex) { LauncherDiagnostics.Write("停止游玩时长提醒失败", ex); }
        _playReminderInstanceId = null;
        _playReminderStarted = default;
        _playReminderBaseMinutes = 0;
        _playRemindersShown = 0;
        _playLimit80Shown = false;
        _playLimit100Shown = false;
    }

    /// <summary>
    /// Timer callback that issues rest reminders and daily-limit warnings for the running game. It
    /// ends the session once that game is gone.
    /// </summary>
    private void PlayReminderTick()
    {
        try
        {
            if (_playReminderInstanceId is not { } id)
            {
                _playReminderTimer.Stop();
                return;
            }
            if (!_running.TryGetValue(id, out var game) || game.Process.HasExited)
            {
                StopPlayReminderSession();
                return;
            }
            var settings = GuardianControls.Load();
            if (!settings.Enabled)
            {
                return;
            }
            // Truncated to whole minutes; the first minute produces nothing.
            var sessionMinutes = (int)(DateTime.UtcNow - _playReminderStarted).TotalMinutes;
            if (sessionMinutes <= 0)
            {
                return;
            }
            // The rest reminder fires once every ReminderMinutes; each limit flag makes its reminder
            // fire at most once per session, even if the popup is suppressed because the window is hidden.
            if (settings.ReminderMinutes > 0 && sessionMinutes / settings.ReminderMinutes > _playRemindersShown)
            {
                // Records how many intervals have been announced. With ReminderMinutes 45, minute
                // 91 gives 91/45 = 2, which is above 1, so one reminder shows and the count
                // becomes 2.
                _playRemindersShown = sessionMinutes / settings.ReminderMinutes;
                Status($"已游玩 {sessionMinutes} 分钟，注意休息。", false);
                ShowGuardianReminder($"已游玩 {sessionMinutes} 分钟，注意休息。\n\n起身活动一下，保护视力。");
            }
            if (settings.DailyLimitMinutes <= 0)
            {
                return;
            }
            var todayTotal = _playReminderBaseMinutes + sessionMinutes;
            var limit = settings.DailyLimitMinutes;
            // The 80% mark is rounded up and is at least 1: a limit of 50 gives 40, and a limit of
            // 1 gives 1.
            var at80 = Math.Max(1, (int)Math.Ceiling(limit * 0.8));
            if (!_playLimit100Shown && todayTotal >= limit)
            {
                _playLimit100Shown = true;
                // Reaching the limit also marks the 80% warning as shown, so it never appears
                // after the limit message. The else-if allows at most one limit message per tick.
                _playLimit80Shown = true;
                // 不强制退出游戏。
                Status($"今日已游玩 {todayTotal} 分钟，已达每日上限 {limit} 分钟；本次不会强制退出，请自行结束游戏。", true);
                ShowGuardianReminder($"今日已游玩 {todayTotal} 分钟，已达每日上限 {limit} 分钟。\n\n本次不会强制退出游戏，请尽快保存并结束。");
            }
            else if (!_playLimit80Shown && todayTotal >= at80)
            {
                _playLimit80Shown = true;
                Status($"今日已游玩 {todayTotal} 分钟，已达每日上限的 80%，请注意休息。", false);
                ShowGuardianReminder($"今日已游玩 {todayTotal} 分钟，已达每日上限的 80%（上限 {limit} 分钟）。\n\n请注意休息，适时结束游戏。");
            }
        }
        catch (Exception ex)
        {
            LauncherDiagnostics.Write("游玩时长提醒异常", ex);
            // Any failure stops the timer so the same error does not repeat on every tick.
            try { _playReminderTimer.Stop(); } catch (Exception stopEx) { LauncherDiagnostics.Write("游玩时长提醒停止失败", stopEx); }
        }
    }

    /// <summary>家长模式：启动器仍在前台时轻提示，不强制关游戏。</summary>
    private void ShowGuardianReminder(string message)
    {
        // A hidden or minimized launcher skips the popup; the caller's counters and flags have
        // already been updated.
        if (!IsVisible || WindowState == WindowState.Minimized)
        {
            return;
        }
        try
        {
            MessageBox.Show(this, message, "青少年守护", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            LauncherDiagnostics.Write("家长模式提醒弹窗失败", ex);
        }
    }

    /// <summary>
    /// Handles the Windows session ending. _sessionEnding makes repeated notifications do nothing.
    /// </summary>
    private void AppSessionEnding(object sender, SessionEndingCancelEventArgs e)
    {
        if (_sessionEnding)
        {
            return;
        }
        _sessionEnding = true;
        // 有整合包/模组下载在跑时给出短暂收尾窗口；游戏仍由外部进程管理。
        var hasOperation = _operation != null;
        // The session end is cancelled only while an operation is running, so it can wind down.
        // With no operation, the OS shutdown goes ahead directly.
        if (hasOperation)
        {
            try { e.Cancel = true; }
            catch (Exception cancelEx) { LauncherDiagnostics.Write("处理系统关机事件失败", cancelEx); }
        }
        try { _operation?.Cancel(); }
        catch (Exception opEx) { LauncherDiagnostics.Write("关机时取消当前操作失败", opEx); }
        try { _lifetime.Cancel(); }
        catch (Exception lifeEx) { LauncherDiagnostics.Write("关机时取消后台任务失败", lifeEx); }
        if (hasOperation)
        {
            // Fire-and-forget: after the grace period the window closes and the application shuts
            // down on its own.
            _ = CompleteShutdownAfterGraceAsync();
        }
    }

    private async Task CompleteShutdownAfterGraceAsync()
    {
        try
        {
            // After ConfigureAwait(false) the code may resume off the UI thread, so Close is
            // marshalled through the Dispatcher.
            await Task.Delay(TimeSpan.FromSeconds(3)).ConfigureAwait(false);
            await Dispatcher.InvokeAsync(() =>
            {
                try
                {
                    Close();
                    Application.Current?.Shutdown();
                }
                catch (Exception ex)
                {
                    LauncherDiagnostics.Write("关机前关闭启动器失败", ex);
                    // If Close throws, the application is still shut down.
                    Application.Current?.Shutdown();
                }
            });
        }
        catch (Exception ex)
        {
            LauncherDiagnostics.Write("关机收尾等待失败", ex);
        }
    }

    /// <summary>异常退出且有启动保险快照时，询问是否恢复。</summary>
    private void PromptSafetyRollback(GameInstance item, string directory, int streak)
    {
        // Remove consumes the stored snapshot, so each snapshot is offered at most once. A missing
        // snapshot file ends the prompt silently.
        if (!_safetySnapshots.Remove(item.Id, out var snap) || snap == null || !File.Exists(snap.Path))
        {
            return;
        }
        // Restoring is not offered while the instance or its directory is in use again.
        if (IsRunning(item) || IsGameDirectoryInUse(directory))
        {
            return;
        }
        var extra = streak >= 2 ? $"\n\n该实例已连续 {streak} 次异常退出。" : "";
        var ask = MessageBox.Show(this,
            $"检测到「{item.Name}」异常退出。{extra}\n\n是否恢复到本次启动前的「启动保险」快照？\n{snap.Label}\n（会覆盖 mods / config / options.txt 的当前文件，恢复前会再备份一份）",
            "启动保险", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (ask != MessageBoxResult.Yes)
        {
            return;
        }
        try
        {
            Status("正在创建恢复前备份…", false);
            // A pre-restore backup is taken first, keeping between 1 and 10 copies: a setting of 0
            // keeps 1, and 25 keeps 10. If the backup fails, the restore is abandoned.
            InstanceSnapshots.Create(directory, "safety",
                Math.Clamp(_data.SafetySnapshotKeep, 1, 10),
                _ => { }, _lifetime.Token);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or OperationCanceledException)
        {
            LauncherDiagnostics.Write("恢复前备份失败", ex);
            Status("恢复前备份失败，已取消恢复", true);
            return;
        }
        try
        {
            InstanceSnapshots.Restore(directory, snap, _ => { }, _lifetime.Token);
            Status("已恢复到启动前的「启动保险」快照（" + snap.Label + "）。", false);
            RefreshInstances();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            Status("启动保险恢复失败：" + ex.Message, true);
        }
    }

    /// <summary>按 enabled 应用导航裁剪与页面兜底。</summary>
    internal void ApplyGuardianState()
    {
        // Each navigation entry is hidden only when guardian mode is enabled and its own flag is
        // set. If the page being hidden is on screen, the window returns to the home page.
        var settings = GuardianControls.Load();
        MultiplayerNav.Visibility = settings.Enabled && settings.HideMultiplayer
            ? Visibility.Collapsed : Visibility.Visible;
        SkinsNav.Visibility = settings.Enabled && settings.HideSkins
            ? Visibility.Collapsed : Visibility.Visible;
        CommentsNav.Visibility = settings.Enabled && settings.HideComments
            ? Visibility.Collapsed : Visibility.Visible;
        if (settings.Enabled && settings.HideMultiplayer && MultiplayerPage.Visibility == Visibility.Visible)
        {
            ShowPage(HomePage, HomeNav);
        }
        if (settings.Enabled && settings.HideSkins && SkinLibraryPage.Visibility == Visibility.Visible)
        {
            ShowPage(HomePage, HomeNav);
        }
        if (settings.Enabled && settings.HideComments && CommentsPage.Visibility == Visibility.Visible)
        {
            ShowPage(HomePage, HomeNav);
        }
        UpdateGuardianStatus();
    }

    private void UpdateGuardianStatus()
    {
        // The status text can be null, so the update is skipped when it is missing.
        if (GuardianStatusText != null)
        {
            GuardianStatusText.Text = GuardianControls.DescribeToday(GuardianControls.Load());
        }
    }

    private void OpenSyncSettingsClicked(object sender, RoutedEventArgs e)
    {
        // The getter lambda reads _data at call time, so the sync window always sees the latest
        // settings. Commit persists data restored from the cloud, and ReloadSettingsUi refreshes
        // the UI afterwards.
        var window = new SyncWindow(() => _data, data => Commit(data), ReloadSettingsUi)
        {
            Owner = this
        };
        window.Show();
        // The window is modeless, so the sync status is refreshed when it closes rather than after
        // Show returns.
        window.Closed += (_, _) => UpdateSyncStatus();
    }

    /// <summary>云同步恢复设置后重新读取配置并刷新界面。</summary>
    private void ReloadSettingsUi()
    {
        try
        {
            LoadLaunchSettings();
            LoadAppearanceControls();
            ApplySidebarCustomization();
            ApplyGuardianState();
            ApplyHomeLayout();
            RefreshInstances();
            UpdateSyncStatus();
            Status("已恢复并刷新界面，部分设置重启后完全生效。", false);
        }
        catch (Exception ex)
        {
            LauncherDiagnostics.Write("云同步恢复后刷新界面失败", ex);
        }
    }

    private void UpdateSyncStatus()
    {
        if (SyncStatusText == null)
        {
            return;
        }
        // A code that cannot be decrypted is reported as broken. Otherwise only its first six
        // characters, or fewer if shorter, are shown.
        var code = CloudSync.LoadCode(out var broken);
        SyncStatusText.Text = broken
            ? "同步码无法解密，请重新输入或生成同步码"
            : code.Length == 0
                ? "未设置同步码"
                : "同步码：" + code[..Math.Min(code.Length, 6)] + "…（云端保留最近 10 个版本）";
    }

    private void OpenGuardianSettingsClicked(object sender, RoutedEventArgs e)
    {
        var settings = GuardianControls.Load();
        // A PIN is asked for only when guardian mode is enabled and a PIN is set. A cancelled
        // prompt or a wrong PIN leaves the settings closed.
        if (settings.Enabled && settings.HasPin)
        {
            var prompt = new GuardianPinWindow("家长模式", "请输入 PIN 以打开家长模式设置。")
            {
                Owner = this
            };
            if (prompt.ShowDialog() != true)
            {
                return;
            }
            if (!GuardianControls.VerifyPin(settings, prompt.Pin))
            {
                MessageBox.Show(this, "PIN 不正确。", "家长模式", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
        }
        new GuardianWindow { Owner = this }.ShowDialog();
        // Settings are reapplied after the modal dialog closes, whatever the user changed.
        ApplyGuardianState();
    }

    /// <summary>
    /// Builds the status text for a non-zero exit. An OpenGL driver failure logged during this
    /// session gets its own message.
    /// </summary>
    private static string GameExitMessage(GameInstance item, string directory, DateTime started, int code)
    {
        var log = Path.Combine(directory, "logs", "latest.log");
        try
        {
            // Only a log written since the launch is scanned, so an older run's error is not
            // reported. An unreadable log falls through to the generic message.
            if (File.GetLastWriteTimeUtc(log) >= started
                && File.ReadLines(log).Any(line => line.Contains(
                    "WGL: The driver does not appear to support OpenGL",
                    StringComparison.Ordinal)))
            {
                return "游戏无法初始化 OpenGL（65542）。请检查显卡驱动或在带图形加速的 Windows 会话中启动。";
            }
        }
        catch (Exception logEx) when (logEx is IOException or UnauthorizedAccessException)
        {
        }
        var parts = new System.Collections.Generic.List<string> { $"「{item.Name}」退出，错误码 {code}。" };
        var reason = CrashDiagnosis.Explain(code);
        if (reason != null)
        {
            parts.Add(reason);
        }
        if (CrashDiagnosis.HasRecentCrashReport(directory, started))
        {
            parts.Add("已生成崩溃报告，可在实例页打开或打包。");
        }
        // Parts are joined with spaces. Exit code 1 with no explanation and no crash report gives
        // just "「Name」退出，错误码 1。".
        return string.Join(" ", parts);
    }

    /// <summary>
    /// Runs one cancellable background operation with progress UI. When another operation is busy,
    /// the call returns without running anything.
    /// </summary>
    private async Task RunOperationAsync(string message, Func<CancellationToken, Task> run)
    {
        if (Busy)
        {
            return;
        }
        // The token is linked to _lifetime, so application shutdown also cancels the operation.
        using var operation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        try
        {
            _operation = operation;
            _progressTimer.Start();
            OperationProgress.Visibility = Visibility.Visible;
            OperationProgress.IsIndeterminate = true;
            CancelButton.Visibility = Visibility.Visible;
            CancelButton.IsEnabled = true;
            UpdateControls();
            Status(message, false);
            await run(operation.Token);
        }
        catch (OperationCanceledException) when (operation.IsCancellationRequested)
        {
            Status("操作已取消。", false);
        }
        catch (Exception ex)
        {
            LauncherDiagnostics.Write("操作失败：" + message, ex);
            Status("操作失败。" + ErrorText(ex), true);
        }
        finally
        {
            _progressTimer.Stop();
            // Any progress still pending is dropped so it cannot be shown after the operation
            // ends.
            Interlocked.Exchange(ref _progress, null);
            _operation = null;
            OperationProgress.Visibility = Visibility.Collapsed;
            CancelButton.Visibility = Visibility.Collapsed;
            UpdateControls();
            // A window close deferred during the operation is carried out now.
            if (_closingAfterOperation)
            {
                Close();
            }
        }
    }

    /// <summary>
    /// Takes and clears the latest progress snapshot, so each one is shown at most once. Nothing is
    /// shown with no operation running or after cancellation.
    /// </summary>
    private void DisplayProgress()
    {
        var progress = Interlocked.Exchange(ref _progress, null);
        if (progress == null || _operation?.IsCancellationRequested != false)
        {
            return;
        }
        OperationProgress.IsIndeterminate = progress.Total <= 0;
        if (progress.Total > 0)
        {
            // Converts progress to a 0–100 percentage: 3 of 12 files gives 25.
            OperationProgress.Value = Math.Clamp(100.0 * progress.Done / progress.Total, 0, 100);
            Status($"正在处理文件  {progress.Done}/{progress.Total}  ·  {progress.File}", false);
        }
        else
        {
            Status(progress.File, false);
        }
    }

    private void CancelClicked(object sender, RoutedEventArgs e)
    {
        // The button is disabled to ignore further clicks. RunOperationAsync hides it once the
        // operation actually stops.
        _operation?.Cancel();
        CancelButton.IsEnabled = false;
        Status("正在取消当前操作…", false);
    }
}
