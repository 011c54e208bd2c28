/*
 * Keeps the launcher's settings and account views in step with the stored data record `_data`.
 * Handlers read the controls, build a changed copy of `_data` with a `with` expression and pass it
 * to `Commit`. Only when `Commit` returns true do they refresh the dependent views and report
 * through `Status`. `UpdateControls` enables or hides controls from `Busy`, the current instance
 * and whether it is running. `RefreshAccount` ends by calling it, so account changes also update
 * which controls are enabled.
 */
using CmlLib.Core.Auth;
using Microsoft.Win32;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace IxmeTia;

public partial class MainWindow {
    /// <summary>
    /// Returns early while `CreateVersionButton` or `UserSignInButton` is still null, so calls that
    /// arrive before those controls exist do nothing. Actions on an instance need one selected and
    /// not running, while its settings fields only need one selected, so they stay editable while
    /// the game runs.
    /// </summary>
    private void UpdateControls() {
        if (CreateVersionButton is null || UserSignInButton is null) return;
        var instance = Current;
        var running = instance is not null && IsRunning(instance);
        HomeAction.IsEnabled = !Busy && !running;
        LaunchButton.IsEnabled = !Busy && instance is not null && !running;
        LaunchButton.Content = instance?.IsInstalled == true ? "启动游戏" : "安装并启动";
        // Reuses the `LaunchButton` content set just above, so that assignment must stay before
        // this one.
        HomeActionLabel.Text = instance is null ? "新建实例" : running ? "游戏运行中" : (string)LaunchButton.Content;
        InstallButton.IsEnabled = !Busy && instance is not null && !running;
        InstallButton.Content = instance?.IsInstalled == true ? "校验 / 修复" : "安装";
        // Instances that are not installed hide this button, because the launch button already
        // offers to install them.
        InstallButton.Visibility = instance?.IsInstalled == true ? Visibility.Visible : Visibility.Collapsed;
        RemoveButton.IsEnabled = !Busy && instance is not null && !running;
        CopyInstanceButton.IsEnabled = !Busy && instance is not null && !running;
        CrashReportsButton.IsEnabled = !Busy && instance is not null && !running;
        PackLogsButton.IsEnabled = !Busy && instance is not null && !running;
        ExportModpackButton.IsEnabled = !Busy && instance is not null && !running;
        SaveInstanceButton.IsEnabled = !Busy && instance is not null;
        InstanceJavaPath.IsEnabled = !Busy && instance is not null;
        BrowseInstanceJavaButton.IsEnabled = !Busy && instance is not null;
        InstanceJvmArgs.IsEnabled = !Busy && instance is not null;
        ChooseInstanceIconButton.IsEnabled = !Busy && instance is not null;
        ClearInstanceIconButton.IsEnabled = !Busy && instance is not null;
        InstanceGroupInput.IsEnabled = !Busy && instance is not null;
        DetectInstanceJavaButton.IsEnabled = !Busy;
        BrowseOfflineSkinButton.IsEnabled = !Busy;
        ClearOfflineSkinButton.IsEnabled = !Busy;
        ConfigureOfflineSkinButton.IsEnabled = !Busy;
        InstanceList.IsEnabled = !Busy;
        NewInstanceButton.IsEnabled = !Busy;
        ImportModpackButton.IsEnabled = !Busy;
        InstanceGroupByInput.IsEnabled = !Busy;
        HomeVersionSelect.IsEnabled = !Busy;
        HomeOfflineMode.IsEnabled = !Busy; HomeMicrosoftMode.IsEnabled = !Busy; HomeDemoMode.IsEnabled = !Busy;
        HomeMicrosoftLogin.IsEnabled = !Busy; SaveOfflineNameButton.IsEnabled = !Busy; OfflineNameInput.IsEnabled = !Busy;
        LaunchOptionsPanel.IsEnabled = !Busy;
        CreateVersionButton.IsEnabled = !Busy && VersionList.SelectedItem is GameVersion;
        ConfigureSkinForSelectedInstanceButton.IsEnabled = !Busy && instance?.SupportsMods == true;
        RefreshButton.IsEnabled = !Busy && !_loadingCatalog;
        ModsButton.Visibility = instance?.SupportsMods == true ? Visibility.Visible : Visibility.Collapsed;
        // Sign-in is usable only with no identity, and the three visibility lines show either
        // sign-in alone or profile and sign-out.
        UserSignInButton.IsEnabled = !Busy && _userAccount.Identity is null;
        UserSignOutButton.IsEnabled = !Busy;
        UserProfileButton.IsEnabled = !Busy;
        UserProfileButton.Visibility = _userAccount.Identity is null ? Visibility.Collapsed : Visibility.Visible;
        UserSignInButton.Visibility = _userAccount.Identity is null ? Visibility.Visible : Visibility.Collapsed;
        UserSignOutButton.Visibility = _userAccount.Identity is null ? Visibility.Collapsed : Visibility.Visible;
        SaveJavaButton.IsEnabled = !Busy; BrowseJavaButton.IsEnabled = !Busy; DetectJavaButton.IsEnabled = !Busy; JavaPathInput.IsEnabled = !Busy;
        DownloadSourceInput.IsEnabled = !Busy; SaveDownloadSourceButton.IsEnabled = !Busy;
        DownloadRegionInput.IsEnabled = !Busy;
        // The nested panels have their own update methods, and all of them run on every refresh.
        UpdateThirdPartyAvailability();
        ResourceBrowserEnabled.IsEnabled = !Busy;
        SaveResourceBrowserButton.IsEnabled = !Busy;
        CurseForgeKeyInput.IsEnabled = !Busy;
        UpdateModControls();
        UpdatePackControls();
        UpdateDatapackControls();
        UpdateResourceControls();
    }

    private void LoadDownloadSourceControls() {
        // Combo box positions are tied to enum numeric values in both directions, so an enum value
        // of 1 selects the second item; reordering items or enum members breaks the mapping.
        DownloadSourceInput.SelectedIndex = (int)_data.DownloadSource;
        AllowGameDownloadInput.IsChecked = _data.AllowGameDownload;
        DownloadRegionInput.SelectedIndex = (int)_data.DownloadRegion;
        MirrorAttribution.Visibility = _data.DownloadSource == DownloadSource.Official
            ? Visibility.Collapsed : Visibility.Visible;
        // The download verdict is evaluated only on the mainland branch; otherwise a fixed line is
        // shown.
        RegionPolicyHint.Text = RegionPolicy.IsMainlandChina()
            ? "检测到：中国大陆地区（本地判定）。当前策略下下载" +
              (RegionPolicy.Evaluate(true, _data.DownloadRegion, _data.AllowGameDownload)
                ? "可用" : "不可用") + "。"
            : "未检测到中国大陆地区特征。";
    }

    private void SaveResourceBrowserClicked(object sender, RoutedEventArgs e) {
        var on = ResourceBrowserEnabled.IsChecked == true;
        // A blank password box keeps the stored key, and any non-empty entry replaces it with the
        // value from `Dpapi.Protect`; this handler cannot clear a saved key.
        var keyEncrypted = _data.CurseForgeKeyEncrypted;
        var keyText = CurseForgeKeyInput.Password.Trim();
        if (keyText.Length > 0) keyEncrypted = Dpapi.Protect(keyText);
        if (Commit(_data with { EnableResourceBrowser = on, CurseForgeKeyEncrypted = keyEncrypted })) {
            ResourcesNav.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            // The box is emptied only after a successful save, so a failed commit leaves the typed
            // key in place for a retry.
            CurseForgeKeyInput.Password = "";
            Status(on ? "已启用资源库。可在侧栏「资源库」搜索下载 Mod。"
                : "已关闭资源库。", false);
        }
    }

    private void SaveDownloadSourceClicked(object sender, RoutedEventArgs e) {
        var source = (DownloadSource)DownloadSourceInput.SelectedIndex;
        var gameDownload = AllowGameDownloadInput.IsChecked == true;
        var region = (DownloadRegionMode)DownloadRegionInput.SelectedIndex;
        // The new source is handed to `GameService` only after the commit succeeds, and the
        // controls are reloaded so the attribution and region hint reflect the saved values.
        if (Commit(_data with { DownloadSource = source, AllowGameDownload = gameDownload, DownloadRegion = region })) {
            GameService.SetDownloadSource(source);
            LoadDownloadSourceControls();
            // When downloads are not allowed, the no-download message wins over the
            // source-specific one; any source other than Auto or Mirror reports the official
            // source.
            var message = !_data.DownloadsAllowed
                ? "已进入无下载模式。已安装实例可照常启动，本地导入不受影响。"
                : source switch {
                    DownloadSource.Auto => "已启用自动切换下载源。",
                    DownloadSource.Mirror => "已切换到 BMCLAPI 镜像。",
                    _ => "已切换到官方源。"
                };
            Status(message, false);
        }
    }

    // ── 用户登录 ──

    private async void UserSignInClicked(object sender, RoutedEventArgs e) {
        await RunOperationAsync("请在浏览器通过 user 完成 Microsoft 验证…", async token => {
            await _userAccount.SignInAsync(token);
            // Checked after sign-in so a cancelled operation does not persist or display a
            // session.
            token.ThrowIfCancellationRequested();
            var identity = _userAccount.Identity!;
            var session = _userAccount.GetGameSession();
            // A null export is stored as an empty string, the same value sign-out writes.
            Commit(_data with { MicrosoftSessionEncrypted = _userAccount.ExportSession() ?? "" });
            RefreshAccount();
            // Order of precedence: a game session first, then a Microsoft identity with no game
            // profile, then a profile without a session.
            var message = session is not null ? "Minecraft 正版启动已授权。"
                : identity.Minecraft is null ? "user 已验证 Microsoft 绑定。"
                : "已读取 Minecraft 玩家资料。";
            Status(message, false);

            WindowActivation.BringIntoView(this);
        });
    }

    private void UserSignOutClicked(object sender, RoutedEventArgs e) {
        // The in-memory session is dropped even if the commit fails; the view follows it, and
        // Commit's error stays shown in place of the success message.
        _userAccount.SignOut();
        bool saved = Commit(_data with { MicrosoftSessionEncrypted = "" });
        RefreshAccount();
        // Success is reported only when the cleared session was saved.
        if (saved) Status("已退出方境中的 user 会话。", false);
    }

    private void RefreshAccount() {
        var identity = _userAccount.Identity;
        var name = identity?.Name;
        var profile = identity?.Minecraft;
        // The profile UUID arrives as 32 bare hex digits and is shown hyphenated as groups of
        // 8-4-4-4-12. `ParseExact` throws on any other format, whereas the third-party UUID below
        // uses `TryParseExact` and becomes null instead.
        var uuid = profile is null ? null : Guid.ParseExact(profile.Uuid, "N").ToString("D");
        var gameSession = _userAccount.GetGameSession();
        var launch = _data.Launch;
        var thirdParty = _data.ThirdParty;
        // A third-party profile counts only in offline mode, so in demo mode `railUuid` ends up
        // null and the UUID line is hidden.
        var thirdPartyAvailable = launch.Account == AccountMode.Offline && thirdParty.HasProfile;
        var thirdPartyPlayerId = thirdPartyAvailable && Guid.TryParseExact(thirdParty.ProfileUuid, "N", out var thirdPartyUuid) ? thirdPartyUuid.ToString("D") : null;
        var railUuid = launch.Account == AccountMode.Microsoft ? uuid : thirdPartyPlayerId;
        RailAccount.Text = launch.Account switch {
            AccountMode.Microsoft => profile?.Name ?? "正版待授权",
            AccountMode.Offline => thirdPartyAvailable ? thirdParty.ProfileName : launch.OfflineName,
            _ => "试玩模式"
        };
        RailPlayerId.Text = railUuid;
        RailPlayerId.Visibility = railUuid is null ? Visibility.Collapsed : Visibility.Visible;
        RailAccountButton.ToolTip = railUuid is null ? "账号与运行环境" : RailAccount.Text + "\nUUID " + railUuid;
        UserAccountDetail.Text = name is null
            ? "通过 user 验证 Minecraft Java 版授权。"
            : profile is null
                ? name + " 已绑定 Microsoft。可授权读取 Minecraft 玩家资料。"
                : "Minecraft 玩家 " + profile.Name + "。" + (gameSession is null ? "可在浏览器授权正版启动。" : "正版启动已授权。");
        HomeMicrosoftIdentity.Text = profile is null
            ? "通过 user 登录后可授权读取 Minecraft 玩家资料。"
            : $"{profile.Name}\nUUID {uuid}";
        HomeMicrosoftLogin.Content = identity is null ? "通过 user 登录" : gameSession is null ? "授权正版启动" : "更新授权";
        HomeOfflineStatus.Text = launch.Account == AccountMode.Offline
            ? thirdPartyAvailable ? "启动时使用皮肤站角色 " + thirdParty.ProfileName + "。" : "使用本地用户名。已安装的实例可断网启动。"
            : "试玩模式使用 Minecraft 内置的试玩世界。";
        HomeAccount.Text = launch.Account switch {
            AccountMode.Microsoft => gameSession is null ? "等待正版启动授权" : "正版  ·  " + profile!.Name,
            AccountMode.Offline => thirdPartyAvailable ? "皮肤站  ·  " + thirdParty.ProfileName : "离线游玩  ·  " + launch.OfflineName,
            _ => "试玩模式  ·  " + launch.OfflineName
        };
        // Finishes by reloading the skin preview and re-evaluating the controls, since the sign-in
        // button depends on `Identity`.
        LoadOfflineSkinPreview();
        UpdateControls();
    }

    private void DetectJavaClicked(object sender, RoutedEventArgs e) {
        // Only fills the text box; nothing is stored until Save is clicked.
        var path = GameService.FindSystemJava();
        if (path is not null) {
            JavaPathInput.Text = path;
            Status("检测到系统 Java。点击保存后使用该路径。", false);
        } else Status("环境变量中没有检测到 Java。自动模式会准备适合游戏版本的运行时。", false);
    }

    private void BrowseJavaClicked(object sender, RoutedEventArgs e) {
        var dialog = new OpenFileDialog {
            Title = "选择 Java", Filter = "Java 可执行文件|javaw.exe;java.exe"
        };
        if (dialog.ShowDialog(this) == true) JavaPathInput.Text = dialog.FileName;
    }

    private void SaveJavaClicked(object sender, RoutedEventArgs e) {
        // Surrounding quotes are stripped so a path pasted with quotes still validates. An empty
        // result skips validation and saves automatic mode.
        var path = JavaPathInput.Text.Trim().Trim('"');
        if (path.Length > 0) {
            // 必须指向 javaw.exe 或 java.exe 这个真实可执行文件，否则会把
            // JAVA_HOME 目录或任意路径写进去，之后启动才报错找不到 Java
            var name = Path.GetFileName(path);
            // A relative path fails the first test even if it exists. The file name is compared
            // case-insensitively, so JAVAW.EXE is accepted.
            if (!Path.IsPathFullyQualified(path) || !File.Exists(path) ||
                (!name.Equals("javaw.exe", StringComparison.OrdinalIgnoreCase) &&
                 !name.Equals("java.exe", StringComparison.OrdinalIgnoreCase))) {
                Status("请输入有效的 javaw.exe 或 java.exe 的完整路径。", true);
                return;
            }
        }
        if (Commit(_data with { JavaPath = path })) {
            JavaPathInput.Text = path;
            UpdateJavaDetail();
            Status("Java 设置已保存。", false);
        }
    }

    private void UpdateJavaDetail() {
        // An empty stored path is the marker for automatic Java selection.
        var automatic = _data.JavaPath.Length == 0;
        HomeJava.Text = automatic ? "自动选择 Java" : "已指定 Java 路径";
        JavaDetail.Text = automatic
            ? "留空时，按游戏版本自动准备 Java。检测会在 JAVA_HOME 和 PATH 中搜索。"
            : "所有实例都使用此路径。清空并保存可恢复自动模式。";
    }

    private void OpenDataClicked(object sender, RoutedEventArgs e) => OpenLocation(LauncherData.Root);

    private void OpenGameClicked(object sender, RoutedEventArgs e) {
        if (Current is { } instance) OpenLocation(ActiveGameDirectory(instance));
    }

    private void ManageInstanceModsClicked(object sender, RoutedEventArgs e) {
        if (Current is { } instance) ShowMods(instance);
    }

    private void OpenLogClicked(object sender, RoutedEventArgs e) {
        if (Current is not { } instance) return;
        // Reads the log from the instance's active game directory, not a launcher-wide folder.
        var log = Path.Combine(ActiveGameDirectory(instance), "logs", "latest.log");
        if (File.Exists(log)) new LogViewerWindow(log) { Owner = this }.Show();
        else Status("此实例尚未生成游戏日志。", false);
    }

    /// <summary>
    /// With the default `folder = true` the directory is created first, so opening a folder that
    /// does not exist yet still works; pass false for files.
    /// </summary>
    private void OpenLocation(string path, bool folder = true) {
        try {
            if (folder) Directory.CreateDirectory(path);
            // Shell execution opens the path with its associated handler; the returned process
            // handle, if any, is disposed at once.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true })?.Dispose();
        } catch (Exception exception) { Status("无法打开。" + ErrorText(exception), true); }
    }

    private void OpenLocationSelect(string path) {
        // Explorer's `/select` switch opens the parent folder with the item highlighted; the
        // quotes keep paths with spaces in one argument.
        try { Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = false })?.Dispose(); }
        catch (Exception exception) { Status("无法打开。" + ErrorText(exception), true); }
    }

    /// <summary>
    /// Errors get a warning prefix and the Amber brush, other messages the Muted brush; each call
    /// replaces the previous message.
    /// </summary>
    private void Status(string message, bool error = false) {
        StatusText.Text = (error ? "⚠ " : "") + message;
        StatusText.Foreground = (System.Windows.Media.Brush)FindResource(error ? "Amber" : "Muted");
    }

    private static string ErrorText(Exception exception) {
        // Uses the innermost exception and keeps only its first line. A 500-character message is
        // cut to 380 characters plus an ellipsis.
        var message = exception.GetBaseException().Message.Split('\r', '\n')[0];
        return message.Length > 380 ? message[..380] + "…" : message;
    }
}
