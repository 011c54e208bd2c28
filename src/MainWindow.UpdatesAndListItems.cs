/*
 * Reads the remote app feed in one guarded pass: it shows announcements, takes features, catalog
 * and security from a signed config when one is available (otherwise from the unsigned feed),
 * loads remote crash rules, and shows a release only when its version and download address are
 * valid. `_readingAppFeed` and the two disabled buttons prevent a second pass from overlapping.
 * The remaining handlers belong to list items: restoring a world backup, downloading a skin,
 * importing a recommended modpack, and starting an instance.
 */
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Windows;

namespace IxmeTia;

public partial class MainWindow : Window
{
    private async Task<bool> CheckUpdatesAsync(bool reportInstallation = false)
    {
        // Returns false without reading when a pass is already running or the window is closing,
        // so passes never overlap.
        if (_readingAppFeed || _lifetime.IsCancellationRequested) return false;
        _readingAppFeed = true;
        CheckUpdatesButton.IsEnabled = false;
        RefreshAnnouncementsButton.IsEnabled = false;
        // The installation report starts alongside the feed read and is awaited in `finally`, so
        // the buttons come back only after both finish.
        var install = reportInstallation ? ReportInstallationAsync() : Task.CompletedTask;
        try
        {
            try
            {
                var result = await AppFeed.ReadAsync(_lifetime.Token);
                // The token is checked again after the read, so no UI update happens once the
                // window is closing.
                _lifetime.Token.ThrowIfCancellationRequested();
                // A missing announcement list is treated as empty, and at most 10 announcements
                // are shown.
                var shown = (result.Announcements ?? Array.Empty<AppAnnouncement>()).Take(10).ToArray();
                AppAnnouncements.ItemsSource = shown;
                AppAnnouncementsCard.Visibility = shown.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
                var features = result.Features;
                var catalog = result.Catalog;
                try
                {
                    var config = await AppFeed.TryReadSignedConfigAsync(_lifetime.Token);
                    if (config is not null)
                    {
                        // The signed config overrides features and catalog only where it provides
                        // a value; otherwise the unsigned feed values stay.
                        features = config.Features ?? features;
                        catalog = config.Catalog ?? catalog;
                        if (config.Security is not null)
                        {
                            _remoteSecurity = config.Security;
                        }
                        LauncherDiagnostics.Write("远程配置签名校验通过");
                    }
                    else
                    {
                        LauncherDiagnostics.Write("远程配置签名不可用，使用未签名配置");
                    }
                }
                catch (Exception ex) when (ex is HttpRequestException or JsonException or InvalidDataException or OperationCanceledException or FormatException or System.Security.Cryptography.CryptographicException)
                {
                    LauncherDiagnostics.Write("远程配置读取失败，使用未签名配置", ex);
                }
                _remoteFeatures = features;
                // When no security section has ever been received, an empty `AppSecurity` is set
                // so later code always has one.
                if (_remoteSecurity is null)
                {
                    _remoteSecurity = new AppSecurity(null, null);
                }
                ApplyRemoteFeatures();
                ApplyCatalog(catalog);
                try
                {
                    var rules = await AppFeed.TryReadCrashRulesAsync(_lifetime.Token);
                    // Remote rules replace the current ones only when at least one arrives. An
                    // empty or failed read keeps whatever was loaded before.
                    if (rules?.Rules is { Length: > 0 })
                    {
                        CrashAnalyzer.SetRemoteRules(rules.Rules.Select(item => new CrashAnalyzer.CrashRuleDefinition(item.Id, item.Title, item.Pattern, item.Advice ?? Array.Empty<string>(), item.ModGroup)));
                        LauncherDiagnostics.Write($"已加载远程崩溃规则 {CrashAnalyzer.RemoteRuleCount} 条");
                    }
                }
                catch (Exception ex) when (ex is HttpRequestException or JsonException or InvalidDataException or OperationCanceledException)
                {
                    LauncherDiagnostics.Write("远程崩溃规则读取失败", ex);
                }
                // The release is cleared first so a release shown earlier is hidden when the feed
                // no longer offers a valid one.
                _releaseDownload = null;
                // A release is accepted only with a parseable version and an absolute HTTPS
                // download address without user info. Anything else keeps the update card hidden.
                if (result.Update is { } newRelease
                    && Version.TryParse(newRelease.Version, out _)
                    && Uri.TryCreate(newRelease.DownloadUrl, UriKind.Absolute, out var releaseUri)
                    && releaseUri.Scheme == Uri.UriSchemeHttps
                    && releaseUri.UserInfo.Length == 0)
                {
                    _releaseDownload = releaseUri;
                    UpdateTitle.Text = $"方境 {newRelease.Version} 已发布";
                    UpdateNotes.Text = newRelease.Notes;
                }
                AppUpdateCard.Visibility = _releaseDownload is null ? Visibility.Collapsed : Visibility.Visible;
                // Returns true once the main feed is read, even if the signed config or the crash
                // rules failed.
                return true;
            }
            catch (Exception ex) when (ex is HttpRequestException or JsonException or InvalidDataException or OperationCanceledException)
            {
                return false;
            }
        }
        finally
        {
            // Runs on success and on failure alike, so the guard flag and the buttons are always
            // reset.
            await install;
            _readingAppFeed = false;
            CheckUpdatesButton.IsEnabled = true;
            RefreshAnnouncementsButton.IsEnabled = true;
        }
    }

    /// <summary>恢复左侧选中的备份（先自动备份当前存档）。</summary>
    private async void OnRestoreBackupClick(object sender, RoutedEventArgs e)
    {
        // The backup comes from the clicked element's data context, so each list row restores its
        // own backup.
        if (sender is not FrameworkElement { DataContext: WorldBackup backup }) return;
        var world = _selectedWorld;
        if (world is null) return;

        var directory = WorldGameDirectory;
        if (directory is null) return;
        if (IsGameDirectoryInUse(directory))
        {
            WorldsStatusText.Text = "请先退出游戏，再恢复存档。";
            return;
        }
        if (MessageBox.Show(this,
                $"恢复世界「{world.Name}」到备份 {backup.Label}？\n\n当前存档会先自动备份一份（可再恢复回来），然后被该备份覆盖。",
                "恢复存档", MessageBoxButton.YesNo, MessageBoxImage.Question)
            != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            WorldsStatusText.Text = "正在恢复存档…";
            // Example: a saved retention of 0 becomes 1 and 50 becomes 20, so the pruning step
            // never deletes every backup.
            var retention = Math.Clamp(_data.WorldBackupRetention, 1, 20);
            await Task.Run(() =>
            {
                // 恢复前先自动备份当前存档，再回写备份，最后才按保留策略清理，所选备份读完前不会被删。
                WorldState.BackupWorld(world.Directory);
                WorldState.RestoreWorld(backup.Path, world.Directory);
                RetainWorldBackups(world, retention);
            }, _lifetime.Token);
            WorldsStatusText.Text = $"已恢复世界「{world.Name}」（恢复前已自动备份）。";
            // The world list is reloaded so the new automatic backup appears.
            LoadWorlds();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or OperationCanceledException)
        {
            WorldsStatusText.Text = $"恢复失败：{ex.Message}";
        }
    }

    private async void OnDownloadSkinClick(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not SkinEntry entry || Busy) return;
        try
        {
            var skinsDir = Path.Combine(LauncherData.Root, "skins");
            // Only letters, digits, spaces, hyphens and underscores are kept. Example: "Steve's
            // Skin!" becomes "Steves Skin", and a name with nothing left becomes "skin".
            var safeName = new string(entry.Name.Where(character => char.IsLetterOrDigit(character) || character == ' ' || character == '-' || character == '_').ToArray()).Trim();
            if (safeName.Length == 0)
            {
                safeName = "skin";
            }
            // Skins with the same cleaned name map to the same file, so a later download replaces
            // the earlier one.
            var skinPath = Path.Combine(skinsDir, safeName + ".png");
            // The download is cancelled after 20 seconds or when the window closes.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
            timeout.CancelAfter(TimeSpan.FromSeconds(20));
            await AppFeed.DownloadSkinAsync(entry.Skin.Url, skinPath, timeout.Token);
            if (!Commit(_data with { OfflineSkinPath = skinPath })) return;
            LoadOfflineSkinPreview();
            Status($"已下载「{entry.Name}」并设为离线皮肤。");
            var current = Current;
            // The offer to configure the instance is skipped when there is no mod-capable
            // instance, when the game is running or the folder is in use, or when the user
            // declines.
            if (current is null || !current.SupportsMods || IsRunning(current) || IsGameDirectoryInUse(ActiveGameDirectory(current))
                || MessageBox.Show(this,
                    $"是否同时把「{entry.Name}」配置到当前实例「{current.Name}」？\n会自动下载并配置 CustomSkinLoader，下次启动游戏生效。",
                    "应用皮肤", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }
            await ConfigureOfflineSkinAsync(current, new OfflineSkinRequest(skinPath, _data.Launch.OfflineName), installGame: false);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidDataException or OperationCanceledException or JsonException)
        {
            // Only the first line of the error message is shown in the status bar.
            Status("下载皮肤失败：" + ex.Message.Split('\r', '\n')[0], error: true);
        }
    }

    private async void OnImportRecommendedModpackClick(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not AppModpack modpack || Busy) return;
        if (!_data.DownloadsAllowed)
        {
            Status("游戏下载已关闭（设置 → 下载源），无法一键导入整合包。", error: true);
            return;
        }
        // Only absolute HTTPS addresses without user info are downloaded.
        if (!Uri.TryCreate(modpack.DownloadUrl, UriKind.Absolute, out var downloadUri) || downloadUri.Scheme != Uri.UriSchemeHttps || downloadUri.UserInfo.Length != 0)
        {
            Status("整合包下载地址无效。", error: true);
            return;
        }
        var version = modpack.McVersion;
        var gameLabel = version is { Length: > 0 } ? "Minecraft " + version : "Minecraft";
        if (MessageBox.Show(this,
                $"一键导入「{modpack.Name}」（{gameLabel}）？\n\n将下载整合包并自动创建实例、安装游戏与整合包内容，可能耗时较长。",
                "一键导入整合包", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }
        // The name is cleaned like a skin name, and an empty result becomes "modpack". Packs with
        // the same cleaned name share one cache file.
        var safeName = new string(modpack.Name.Where(character => char.IsLetterOrDigit(character) || character == ' ' || character == '-' || character == '_').ToArray()).Trim();
        if (safeName.Length == 0)
        {
            safeName = "modpack";
        }
        var path = Path.Combine(LauncherData.Root, "cache", safeName + ".mrpack");
        try
        {
            // Set only when the download completes inside the operation, so a cancelled or failed
            // download skips the import.
            var downloaded = false;
            await RunOperationAsync("正在下载推荐整合包…", async ct =>
            {
                await AppFeed.DownloadModpackAsync(modpack.DownloadUrl, path, ct);
                downloaded = true;
            });
            if (!downloaded || _lifetime.IsCancellationRequested) return;
            await ImportModpackFromPathAsync(path);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidDataException or OperationCanceledException or JsonException)
        {
            Status("下载整合包失败：" + ex.Message.Split('\r', '\n')[0], error: true);
        }
    }

    private async void OnPlayInstanceClick(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not GameInstance game) return;
        // `Busy` is checked after the data-context match so clicks on other elements return at
        // once.
        if (Busy) return;
        if (IsRunning(game))
        {
            Status("此实例的游戏仍在运行。");
            return;
        }
        await RunGameAsync(game, true, null);
    }
}
