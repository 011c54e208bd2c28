/*
 * Signs the launcher in to an external Yggdrasil authentication server or to the built-in skin
 * site, and lists, backs up, repairs and deletes the world saves of the selected instance.
 * Password logins and role switches run through RunOperationAsync. The browser sign-in keeps its
 * own linked cancellation source in _skinSiteSignIn, and Busy counts both of them. Every
 * successful login ends in SaveThirdParty, which encrypts the access token and commits a new
 * ThirdPartyAuth. UpdateThirdPartyAvailability then enables or disables the account controls from
 * that shared state. The world handlers resolve the game directory of Current, run
 * WorldBackups.Create on the thread pool under _lifetime.Token and refresh the lists afterwards.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using CmlLib.Core;

namespace IxmeTia;

public partial class MainWindow
{
    // ----- Account -----
    private async void ThirdPartyLoginClicked(object sender, RoutedEventArgs e)
    {
        // The server and account are trimmed but the password is used exactly as typed. If any
        // field is empty, only a status message is shown and no network call is made.
        var input = ThirdPartyServerInput.Text.Trim();
        var account = ThirdPartyAccount.Text.Trim();
        var password = ThirdPartyPassword.Password;
        if (input.Length == 0 || account.Length == 0 || password.Length == 0)
        {
            ThirdPartyStatus.Text = "请填写认证服务器、账号与密码。";
            return;
        }

        await RunOperationAsync("正在登录皮肤站…", async token =>
        {
            // ResolveAsync turns the user's input into an API root and a display name.
            // SaveThirdParty stores both of them alongside the raw input.
            var (apiRoot, serverName) = await YggdrasilClient.ResolveAsync(input, token);
            // A stable client token keeps the launcher on one Yggdrasil session across re-logins.
            var clientToken = _data.ThirdParty.ClientToken.Length == 32
                ? _data.ThirdParty.ClientToken
                : Guid.NewGuid().ToString("N");
            // A saved client token of exactly 32 characters is reused. Any other length gets a
            // fresh GUID in "N" format, which is always 32 hex digits.
            var result = await YggdrasilClient.AuthenticateAsync(apiRoot, account, password, clientToken, token);
            // Checking for cancellation after the network call keeps a cancelled operation from
            // overwriting the saved account.
            token.ThrowIfCancellationRequested();
            SaveThirdParty(input, apiRoot, serverName, result);
        });
    }


    // The site owns the entire browser, OAuth and redirect steps.
    private async void SkinSiteLoginClicked(object sender, RoutedEventArgs e)
    {
        // While an attempt is live, a second click only reopens the authorization page instead of
        // starting another sign-in. It does nothing until the site has supplied an address.
        if (_skinSiteSignIn is { IsCancellationRequested: false } current)
        {
            if (_skinSiteAuthorization is not { } address) return;
            try
            {
                UserAccount.OpenBrowser(address);
                SkinSiteLoginButton.Content = "重新打开授权网页";
                SkinSiteStatus.Text = _skinSiteUserCode is null ? "正在等待浏览器授权。选好角色后会自动返回方境。"
                    : $"正在等待浏览器授权：输入授权码 {_skinSiteUserCode}，选好角色后会自动返回方境。";
                LauncherDiagnostics.Write("已打开皮肤站授权网页");
            }
            catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
            {
                LauncherDiagnostics.Write("无法打开皮肤站授权网页", ex);
                SkinSiteStatus.Text = "无法打开默认浏览器，请重试。";
            }
            return;
        }
        // Busy also covers a cancelled attempt whose finally block has not run yet, so a new
        // attempt cannot start over an old one.
        if (Busy || _lifetime.IsCancellationRequested) return;

        LauncherDiagnostics.Write("开始准备皮肤站授权");
        // The source is linked to _lifetime so that closing the window cancels the sign-in. It is
        // stored in _skinSiteSignIn so Busy, the cancel button and the reopen branch can see it.
        // The using disposes it only after the finally block has cleared the field.
        using var attempt = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        _skinSiteSignIn = attempt;
        var token = attempt.Token;
        try
        {
            SkinSiteStatus.Text = "正在准备授权…";
            UpdateThirdPartyAvailability();
            // SignInAsync runs on the thread pool. Its callback receives the authorization address
            // and an optional user code, and it marshals the UI update to the dispatcher. The
            // callback returns the dispatcher task, so the sign-in waits until the button and
            // status have been updated.
            var result = await Task.Run(() => SkinSiteLogin.SignInAsync((address, userCode) =>
                Dispatcher.InvokeAsync(() =>
                {
                    _skinSiteAuthorization = address;
                    _skinSiteUserCode = userCode;
                    SkinSiteLoginButton.Content = "在浏览器打开授权";
                    SkinSiteStatus.Text = userCode is null ? "授权已就绪，请打开浏览器登录并选择角色。"
                        : $"授权已就绪，请打开浏览器登录，输入授权码 {userCode} 并选择角色。";
                    UpdateThirdPartyAvailability();
                    LauncherDiagnostics.Write("皮肤站授权已就绪");
                }, DispatcherPriority.Normal, token).Task, token), token);
            token.ThrowIfCancellationRequested();
            // The skin site uses SkinSiteApiRoot as both the input and the API root, with a fixed
            // display name.
            if (SaveThirdParty(
                SkinSiteApiRoot,
                SkinSiteApiRoot,
                "方境皮肤站",
                result))
            {
                LauncherDiagnostics.Write("已保存皮肤站登录会话");
                // The window is brought back to the home page and the skin card only after the
                // session is saved. This lets the user see the chosen role on returning from the
                // browser.
                ReturnToSkinRole();
            }
            else
            {
                LauncherDiagnostics.Write("无法保存皮肤站登录会话");
                SkinSiteStatus.Text = "无法保存皮肤站登录，请重试。";
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            LauncherDiagnostics.Write("皮肤站授权已取消");
            if (!_lifetime.IsCancellationRequested) SkinSiteStatus.Text = "已取消授权。";
        }
        catch (Exception ex)
        {
            LauncherDiagnostics.Write("皮肤站登录失败", ex);
            if (!_lifetime.IsCancellationRequested) SkinSiteStatus.Text = "登录失败。" + ErrorText(ex);
        }
        finally
        {
            // Clearing the field ends Busy for this attempt. _skinSiteUserCode is not cleared
            // here; the next attempt's callback overwrites it.
            _skinSiteSignIn = null;
            _skinSiteAuthorization = null;
            if (!_lifetime.IsCancellationRequested)
            {
                SkinSiteLoginButton.Content = SkinSiteLoginLabel;
                UpdateThirdPartyAvailability();
            }
        }
    }

    private void CancelSkinSiteLoginClicked(object sender, RoutedEventArgs e)
    {
        // This only requests cancellation; cleanup happens in the sign-in's finally block. Until
        // then the field is still set, so the cancel button stays visible but disabled.
        _skinSiteSignIn?.Cancel();
        UpdateThirdPartyAvailability();
    }

    private void UpdateThirdPartyAvailability()
    {
        var signingIn = _skinSiteSignIn;
        var idle = !Busy && signingIn is null;
        // During a sign-in, the login button stays usable only when an address is ready and the
        // attempt is not cancelled. This matches the conditions of the reopen branch in
        // SkinSiteLoginClicked.
        SkinSiteLoginButton.IsEnabled = idle
            || (signingIn is { IsCancellationRequested: false } && _skinSiteAuthorization is not null);
        CancelSkinSiteLoginButton.Visibility = signingIn is null ? Visibility.Collapsed : Visibility.Visible;
        CancelSkinSiteLoginButton.IsEnabled = signingIn is { IsCancellationRequested: false };
        SkinSiteSwitchButton.IsEnabled = idle;
        SkinSiteRolesInput.IsEnabled = idle;
        SkinSiteLogoutButton.IsEnabled = idle;
        ThirdPartyEnabled.IsEnabled = idle;
        ThirdPartyLoginButton.IsEnabled = idle;
        ThirdPartyLogoutButton.IsEnabled = idle;
        ThirdPartyServerInput.IsEnabled = idle;
        ThirdPartyServerPreset.IsEnabled = idle;
        ThirdPartyAccount.IsEnabled = idle;
        ThirdPartyPassword.IsEnabled = idle;
        // The role apply button follows the same Busy state, so it is refreshed here too.
        UpdateSkinSiteRolePicker();
    }

    private async void SkinSiteSwitchClicked(object sender, RoutedEventArgs e)
    {
        var current = _data.ThirdParty;
        await RunOperationAsync("正在读取皮肤站角色…", async token =>
        {
            try
            {
                // A session expiry is reported through ShowSkinSiteSessionExpired. Every other
                // exception propagates to RunOperationAsync.
                var result = await SkinSiteLogin.SwitchRoleAsync(current, token);
                token.ThrowIfCancellationRequested();
                SaveThirdParty(
                    SkinSiteApiRoot,
                    SkinSiteApiRoot,
                    "方境皮肤站",
                    result);
            }
            catch (SkinSiteSessionExpiredException error)
            {
                ShowSkinSiteSessionExpired(error);
            }
        });
    }

    private async void SkinSiteRoleApplyClicked(object sender, RoutedEventArgs e)
    {
        var current = _data.ThirdParty;
        var selected = SkinSiteRolesInput.SelectedItem as SkinSiteRole;
        // Nothing happens when no role is chosen or the chosen role is already the active profile.
        // This is the same rule that UpdateSkinSiteRolePicker uses to enable the button.
        if (selected is null || selected.Id == current.ProfileUuid) return;
        await RunOperationAsync("正在切换皮肤站角色…", async token =>
        {
            try
            {
                var result = await SkinSiteLogin.SwitchRoleAsync(current, selected, token);
                token.ThrowIfCancellationRequested();
                SaveThirdParty(
                    SkinSiteApiRoot,
                    SkinSiteApiRoot,
                    "方境皮肤站",
                    result);
            }
            catch (SkinSiteSessionExpiredException error)
            {
                ShowSkinSiteSessionExpired(error);
            }
        });
    }

    private void ShowSkinSiteSessionExpired(SkinSiteSessionExpiredException error)
    {
        // The saved token can no longer choose an alternate game profile. A site
        // authorization is the only way to reveal the other roles.
        SkinSiteRolePicker.Visibility = Visibility.Collapsed;
        // Hiding the role controls and showing the login button leaves a fresh sign-in as the only
        // path offered.
        SkinSiteSwitchButton.Visibility = Visibility.Collapsed;
        SkinSiteLoginButton.Visibility = Visibility.Visible;
        SkinSiteStatus.Text = error.Message;
        Status(error.Message, true);
    }

    private void SkinSiteRoleSelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateSkinSiteRolePicker();

    // Only enable the dedicated apply button when a genuinely different role is chosen.
    private void UpdateSkinSiteRolePicker()
    {
        // This guards against the named controls not being assigned yet.
        if (SkinSiteRoleApplyButton is not null && SkinSiteRolesInput is not null)
        {
            SkinSiteRoleApplyButton.IsEnabled = !Busy && _skinSiteSignIn is null
                && SkinSiteRolesInput.SelectedItem is SkinSiteRole selected
                && selected.Id != _data.ThirdParty.ProfileUuid;
        }
    }

    private void ReturnToSkinRole()
    {
        // This does nothing once shutdown has begun or before the window has loaded. Otherwise it
        // shows a hidden window, switches to the home page if needed and scrolls to the skin card.
        if (_lifetime.IsCancellationRequested || !IsLoaded) return;
        if (!IsVisible) Show();
        if (!HomePage.IsVisible) ShowPage(HomePage, HomeNav);
        SkinSiteCard.BringIntoView();
        WindowActivation.BringIntoView(this);
    }


    /// <summary>
    /// The token is protected with Dpapi before it is stored, and Enabled is forced on. `with`
    /// builds a new LauncherData, so _data changes only through Commit. If Commit fails, false is
    /// returned before the password box or the status is touched.
    /// </summary>
    private bool SaveThirdParty(string input, string apiRoot, string serverName, ThirdPartyLoginResult result)
    {
        var auth = new ThirdPartyAuth
        {
            Enabled = true,
            ServerInput = input,
            ApiRoot = apiRoot,
            ServerName = serverName,
            AccessTokenEncrypted = Dpapi.Protect(result.AccessToken),
            ClientToken = result.ClientToken,
            ProfileUuid = result.ProfileUuid,
            ProfileName = result.ProfileName,
            UserProperties = result.UserProperties
        };
        if (!Commit(_data with { ThirdParty = auth })) return false;
        ThirdPartyPassword.Clear();
        RefreshThirdPartyControls();
        Status($"外置登录成功：{result.ProfileName}（{serverName}）。", false);
        return true;
    }

    private void ThirdPartyLogoutClicked(object sender, RoutedEventArgs e)
    {
        // Logging out commits a default ThirdPartyAuth, and the password box is cleared only if
        // that commit succeeds.
        if (!Commit(_data with { ThirdParty = new ThirdPartyAuth() })) return;
        ThirdPartyPassword.Password = "";
        RefreshThirdPartyControls();
        Status("已登出外置账号。", false);
    }

    // ----- Worlds -----

    private void WorldsClicked(object sender, RoutedEventArgs e)
    {
        ShowPage(WorldsPage, WorldsNav);
        LoadWorlds();
    }

    private void RefreshWorldsClicked(object sender, RoutedEventArgs e) => LoadWorlds();

    /// <summary>
    /// This is null when no instance is selected.
    /// </summary>
    private string? WorldGameDirectory => Current is { } current ? ActiveGameDirectory(current) : null;

    private void LoadWorlds()
    {
        var current = Current;
        if (current is null)
        {
            WorldsInstanceText.Text = "还没有选择实例。先在「实例」页选择或创建实例后，这里会显示该实例的存档。";
            WorldList.ItemsSource = null;
            WorldsEmptyText.Visibility = Visibility.Visible;
            WorldList.Visibility = Visibility.Collapsed;
            ClearWorldDetail();
            return;
        }
        var directory = ActiveGameDirectory(current);
        // With an instance selected, its saves directory is shown, each WorldInfo is wrapped in a
        // WorldRow, and either the list or the empty text is made visible.
        WorldsInstanceText.Text = $"实例「{current.Name}」 · 存档目录 {WorldBackups.SavesDirectory(directory)}";
        var worlds = WorldBackups.List(directory);
        WorldList.ItemsSource = worlds.Select(world => new WorldRow(world)).ToArray();
        WorldsEmptyText.Visibility = worlds.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        WorldList.Visibility = worlds.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        if (worlds.Length > 0)
        {
            // The first world is selected and _selectedWorld is also set directly, so it is
            // current even without a selection event.
            WorldList.SelectedIndex = 0;
            _selectedWorld = worlds[0];
        }
        else
        {
            ClearWorldDetail();
        }
    }

    private void WorldSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A null or non-WorldRow selection clears the detail pane, which also resets
        // _selectedWorld.
        if (WorldList.SelectedItem is not WorldRow row)
        {
            ClearWorldDetail();
            return;
        }
        _selectedWorld = row.World;
        ShowWorldDetail(row.World);
        LoadWorldBackups(row.World);
    }

    private void ClearWorldDetail()
    {
        _selectedWorld = null;
        WorldDetailTitle.Text = "选择一个世界";
        WorldDetailSubtitle.Text = "";
        WorldBackupList.ItemsSource = null;
        WorldBackupEmptyText.Visibility = Visibility.Visible;
        BackupWorldButton.IsEnabled = false;
        RepairWorldButton.IsEnabled = false;
    }

    private void ShowWorldDetail(WorldInfo world)
    {
        WorldDetailTitle.Text = world.Name;
        // A damaged world gets a hint about restoring from level.dat_old, and only damaged worlds
        // enable the repair button.
        WorldDetailSubtitle.Text = world.Subtitle + "\n目录：" + world.Directory
            + (world.Damaged ? "\n⚠ level.dat 缺失，可点「修复存档」尝试用 level.dat_old 恢复。" : "");
        BackupWorldButton.IsEnabled = true;
        RepairWorldButton.IsEnabled = world.Damaged;
    }

    private void LoadWorldBackups(WorldInfo world)
    {
        // Without a selected instance, the backup list is left as it is.
        if (WorldGameDirectory is not { } directory) return;
        var backups = WorldBackups.ListBackups(directory, world.Name);
        WorldBackupList.ItemsSource = backups;
        WorldBackupEmptyText.Visibility = backups.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OpenSavesClicked(object sender, RoutedEventArgs e)
    {
        if (WorldGameDirectory is not { } directory) return;
        OpenLocation(WorldBackups.SavesDirectory(directory), true);
    }

    private void OpenSelectedWorldClicked(object sender, RoutedEventArgs e)
    {
        if (_selectedWorld is { } world) OpenLocation(world.Directory, true);
    }

    /// <summary>
    /// The task is not awaited; the listed exception types are caught inside the method.
    /// </summary>
    private void BackupWorldClicked(object sender, RoutedEventArgs e) => BackupSelectedWorldAsync();

    private async Task BackupSelectedWorldAsync()
    {
        // A selected world, a game directory and a current instance are all required. Retention is
        // clamped to 1..20, so a setting of 0 keeps 1 backup and 50 keeps 20. The progress
        // callback is ignored.
        if (_selectedWorld is not { } world || WorldGameDirectory is not { } directory || Current is null) return;
        try
        {
            WorldsStatusText.Text = $"正在备份「{world.Name}」…";
            var backup = await Task.Run(() => WorldBackups.Create(directory, world.Name,
                Math.Clamp(_data.WorldBackupRetention, 1, 20), _ => { }, _lifetime.Token), _lifetime.Token);
            WorldsStatusText.Text = $"已备份「{world.Name}」（{backup.Size}）。";
            LoadWorldBackups(world);
            // Reloading the worlds updates the list and reselects the first world.
            LoadWorlds();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or InvalidDataException or OperationCanceledException or NotSupportedException or JsonException)
        {
            LauncherDiagnostics.Write("世界备份失败", ex);
            WorldsStatusText.Text = "备份失败：" + ex.Message;
        }
    }

    private async void BackupAllWorldsClicked(object sender, RoutedEventArgs e)
    {
        if (Current is null || WorldGameDirectory is not { } directory) return;
        // Backups are refused while the game is using this directory.
        if (IsGameDirectoryInUse(directory))
        {
            WorldsStatusText.Text = "请先退出游戏，再备份存档。";
            return;
        }
        var worlds = WorldBackups.List(directory);
        if (worlds.Length == 0)
        {
            WorldsStatusText.Text = "当前实例没有存档可备份。";
            return;
        }
        // The button stays disabled for the whole loop. The first failure stops the loop, and
        // worlds already backed up keep their new backups.
        BackupAllWorldsButton.IsEnabled = false;
        try
        {
            var retention = Math.Clamp(_data.WorldBackupRetention, 1, 20);
            var done = 0;
            foreach (var world in worlds)
            {
                // The counter shows the world in progress, for example "2/5" while the second of
                // five worlds is being backed up.
                WorldsStatusText.Text = $"正在备份「{world.Name}」（{done + 1}/{worlds.Length}）…";
                await Task.Run(() => WorldBackups.Create(directory, world.Name, retention, _ => { }, _lifetime.Token), _lifetime.Token);
                done++;
            }
            WorldsStatusText.Text = $"已备份 {done} 个世界（每个世界保留最近 {retention} 份）。";
            LoadWorlds();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or InvalidDataException or OperationCanceledException or NotSupportedException or JsonException)
        {
            LauncherDiagnostics.Write("世界备份失败", ex);
            WorldsStatusText.Text = "备份失败：" + ex.Message;
        }
        finally
        {
            BackupAllWorldsButton.IsEnabled = true;
        }
    }

    private void RepairWorldClicked(object sender, RoutedEventArgs e)
    {
        if (_selectedWorld is not { } world) return;
        // Repair reports success and a message. Only a success reloads the list, because the
        // world's damaged state may have changed.
        if (WorldBackups.Repair(world.Directory, out var message))
        {
            WorldsStatusText.Text = message;
            LoadWorlds();
        }
        else
        {
            WorldsStatusText.Text = message;
        }
    }

    private void DeleteWorldBackupClicked(object sender, RoutedEventArgs e)
    {
        // The backup to delete is taken from the clicked row's DataContext.
        if ((sender as FrameworkElement)?.DataContext is not WorldBackup backup) return;
        var choice = MessageBox.Show(this, $"删除本地备份 {backup.Label}？", "删除备份",
            MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (choice != MessageBoxResult.Yes) return;
        if (WorldBackups.Delete(backup))
        {
            WorldsStatusText.Text = "已删除本地备份。";
            // After a delete, only the selected world's backup list is refreshed.
            if (_selectedWorld is { } world) LoadWorldBackups(world);
        }
        else
        {
            WorldsStatusText.Text = "删除失败：文件可能正被占用。";
        }
    }

    // What counts as progress worth keeping: a level.dat whose last write is newer than its
    // newest backup. An untouched world is never backed up twice.
    private async Task AutoBackupWorldsAsync(string directory)
    {
        // This is skipped when automatic backup is off or the launcher is shutting down.
        if (!_data.AutoWorldBackup || _lifetime.IsCancellationRequested) return;
        try
        {
            var worlds = WorldBackups.List(directory);
            if (worlds.Length == 0) return;
            var retention = Math.Clamp(_data.WorldBackupRetention, 1, 20);
            var backed = 0;
            foreach (var world in worlds)
            {
                // A damaged world gets a repair attempt first, and its result is ignored.
                if (world.Damaged) WorldBackups.Repair(world.Directory, out _);
                // The first listed backup is taken as the newest one.
                var newestBackup = WorldBackups.ListBackups(directory, world.Name).FirstOrDefault();
                // Back up only progress not already covered by the newest backup.
                if (newestBackup is not null && world.LastWrite <= newestBackup.CreatedAt.AddMinutes(1)) continue;
                await Task.Run(() => WorldBackups.Create(directory, world.Name, retention, _ => { }, _lifetime.Token), _lifetime.Token);
                backed++;
            }
            // A status appears only when at least one world was actually backed up.
            if (backed > 0) Status($"游戏退出后已自动备份 {backed} 个世界（可在「世界」页查看时间线）。", false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or InvalidDataException or OperationCanceledException)
        {
            // An automatic backup failure must never disturb the exit flow.
        }
    }

    /// <summary>
    /// The thresholds are binary and "0.#" keeps at most one decimal. For example, 1536 gives "1.5
    /// KB", 2048 gives "2 KB" and 1023 gives "1023 B".
    /// </summary>
    private static string Bytes(long value) => value switch
    {
        >= 1024 * 1024 * 1024 => $"{value / 1024.0 / 1024.0 / 1024.0:0.#} GB",
        >= 1024 * 1024 => $"{value / 1024.0 / 1024.0:0.#} MB",
        >= 1024 => $"{value / 1024.0:0.#} KB",
        _ => $"{value} B"
    };

    /// <summary>
    /// This is null when SelectedInstance matches no instance.
    /// </summary>
    private GameInstance? Current => _data.Instances.Find(item => item.Id == _data.SelectedInstance);
    /// <summary>
    /// A running operation and a live or not-yet-cleaned-up skin-site sign-in both make the window
    /// busy.
    /// </summary>
    private bool Busy => _operation is not null || _skinSiteSignIn is not null;

    private readonly MediaPlayer _backgroundMusic = new() { Volume = 0.35 };
    private LocalPack[] _localDatapacks = Array.Empty<LocalPack>();
    private LocalMod[] _localMods = Array.Empty<LocalMod>();
    private LocalPack[] _localPacks = Array.Empty<LocalPack>();
    private readonly ObservableCollection<AppComment> _comments = new();
    private string _prefetchedModsDirectory = "";
    private readonly List<ModrinthItem> _resultItems = new();
    private ModrinthVersion[] _resourceVersions = Array.Empty<ModrinthVersion>();
    private string _searchQuery = "";
    private readonly UserAccount _userAccount = new();
    /// <summary>
    /// The skin-site sign-in links to this source, and world backups pass its token to their tasks.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private readonly Dictionary<Guid, RunningGame> _running = new();
    private readonly Dictionary<Guid, InstanceSnapshot> _safetySnapshots = new();
    private readonly Dictionary<Guid, int> _crashStreak = new();
    private LauncherData _data = new();
    private GameVersion[] _versions = Array.Empty<GameVersion>();
    /// <summary>
    /// This is the settings category used by default.
    /// </summary>
    private string _settingsCategory = "账号";

    public MainWindow()
    {
        InitializeComponent();
        WindowShadowHelper.Enable(this);
        // Both timers are only created and wired here, not started: the progress display ticks
        // every 120 ms and the play reminder every minute.
        _progressTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(120) };
        _progressTimer.Tick += (_, _) => DisplayProgress();
        _playReminderTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        _playReminderTimer.Tick += (_, _) => PlayReminderTick();
        // Clicking either of these buttons also reapplies the guardian state.
        CustomizeSidebarButton.Click += (_, _) => ApplyGuardianState();
        ResetLayoutButton.Click += (_, _) => ApplyGuardianState();
    }
}
