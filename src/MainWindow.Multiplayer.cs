/*
 * Handles the main window's mod checks and updates, LAN rooms, direct joins, news, offline skins
 * and first-run onboarding, as event handlers on a partial class. Slow work goes through
 * RunOperationAsync, which passes a cancellation token to each lambda; results are written to
 * captured locals and read only after the operation returns. Room state is shared through
 * _roomCode and one reused DispatcherTimer. CreateRoomClicked sets both. CloseRoomClicked and an
 * expired heartbeat both go through ResetRoom to clear them. Joining and quick play check their
 * input and then hand a server address to RunGameAsync.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;

namespace IxmeTia;

public partial class MainWindow
{
    /// <summary>
    /// Lists at most 10 missing dependencies, followed by "…" when there are more; 12 missing gives
    /// 10 entries plus "…". Duplicates are capped at 5 entries with no ellipsis.
    /// </summary>
    private async void CheckModDependenciesClicked(object sender, RoutedEventArgs e)
    {
        // The Busy guard keeps a second operation from starting while one is running; the pattern
        // both null-checks ModInstance and captures it.
        if (Busy || ModInstance is not { } instance) return;
        ModDependencyReport? report = null;
        await RunOperationAsync("正在检查 Mod 依赖…", async token =>
            report = await ModDependencies.CheckAsync(instance, ActiveGameDirectory(instance), token));
        // If the window's lifetime token is already cancelled, no message box or status is shown.
        if (report is null || _lifetime.IsCancellationRequested) return;
        if (!report.HasIssues)
        {
            Status("依赖检查通过：没有缺失依赖或重复 Mod。");
            return;
        }
        var lines = new List<string>();
        if (report.Missing.Length > 0)
        {
            lines.Add($"缺失依赖（{report.Missing.Length} 项）：");
            foreach (var item in report.Missing.Take(10)) lines.Add($"  · {item.ModId}（{item.RequiredBy} 需要）");
            if (report.Missing.Length > 10) lines.Add("  …");
        }
        if (report.Duplicates.Length > 0)
        {
            // The blank separator line is added only when a missing-dependency section was already
            // written.
            if (lines.Count > 0) lines.Add("");
            lines.Add($"重复 Mod（{report.Duplicates.Length} 项）：");
            foreach (var item in report.Duplicates.Take(5)) lines.Add("  · " + item.ModId + "：" + string.Join("、", item.Files));
        }
        MessageBox.Show(this, string.Join(Environment.NewLine, lines), "Mod 依赖检查",
            MessageBoxButton.OK, MessageBoxImage.Warning);
        // Passes true for the same flag that other calls name error, so this summary shows as a
        // problem.
        Status($"依赖检查：缺失 {report.Missing.Length} 项，重复 {report.Duplicates.Length} 项。", true);
    }

    private async void CheckModUpdatesClicked(object sender, RoutedEventArgs e)
    {
        if (Busy || ModInstance is not { } instance || EditableModFiles() is null) return;
        ModUpdate[]? updates = null;
        await RunOperationAsync("正在检查 Mod 更新…", async token =>
            updates = await ModUpdates.CheckAsync(instance, ActiveGameDirectory(instance), token));
        // updates stays null when the check failed, was cancelled or did not run.
        if (updates is null || _lifetime.IsCancellationRequested) return;
        if (updates.Length == 0)
        {
            Status("所有 Mod 都已是最新版本。");
            return;
        }
        // The dialog's SelectedUpdates is read later, inside the operation, after the dialog has
        // closed.
        var dialog = new ModUpdateWindow(updates) { Owner = this };
        if (dialog.ShowDialog() != true) return;
        // 复核当前下载策略，避免打开窗口期间被关策略却仍在联网
        if (!_data.DownloadsAllowed)
        {
            Status("当前下载策略禁止联网下载，可在 设置 → 下载与资源 调整。", error: true);
            return;
        }
        await RunOperationAsync("正在更新 Mod…", async token =>
        {
            // The policy is checked again at the start of the operation body, so an update never
            // starts networking after the policy is turned off.
            if (!_data.DownloadsAllowed)
            {
                Status("当前下载策略禁止联网下载，已取消 Mod 更新。", error: true);
                return;
            }
            int updated = 0;
            var problems = new List<string>();
            foreach (var update in dialog.SelectedUpdates)
            {
                // Cancellation is checked between mods, so mods updated before it stay updated.
                token.ThrowIfCancellationRequested();
                try
                {
                    // A failure on one mod is recorded and the loop moves on to the next.
                    // Exception types outside the filter leave the loop and go to
                    // RunOperationAsync.
                    await ModUpdates.ApplyAsync(instance, ActiveGameDirectory(instance), update, token);
                    updated++;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or HttpRequestException)
                {
                    problems.Add(update.Title + "：" + ErrorText(ex));
                }
            }
            // When the removed-mods view is showing, its toggle is switched off instead of calling
            // RefreshLocalMods directly.
            if (ViewingRemovedMods) RemovedModsCheck.IsChecked = false;
            else RefreshLocalMods();
            ShowModResult($"已更新 {updated} 个 Mod", problems);
        });
    }

    /// <summary>
    /// Only the first problem is named. For example, 3 updated with 2 failures gives "已更新 3 个 Mod，2
    /// 项未完成。" followed by the first failure text, flagged as an error.
    /// </summary>
    private void ShowModResult(string result, List<string> problems)
        => Status(problems.Count == 0 ? result + "。" : $"{result}，{problems.Count} 项未完成。{problems[0]}",
            error: problems.Count > 0);

    private void MultiplayerClicked(object sender, RoutedEventArgs e)
    {
        ShowPage(MultiplayerPage, MultiplayerNav);
        // Fills the address box only when it is empty, so an address the user typed survives page
        // switches.
        AutoFillRoomAddress();
    }

    // 简单局域网联机：自动提供"本机局域网 IP + 服务器端口（默认 25565）"
    private void AutoFillRoomAddress()
    {
        if (RoomAddressInput is null || RoomAddressInput.Text.Trim().Length > 0) return;
        // If interface enumeration throws, the exception is swallowed and the box stays empty.
        try
        {
            // Takes the first IPv4, non-loopback address on an active Ethernet or Wi-Fi adapter,
            // in enumeration order. With several adapters, the one listed first wins.
            var address = NetworkInterface.GetAllNetworkInterfaces()
                .Where(network => network.OperationalStatus == OperationalStatus.Up
                    && (network.NetworkInterfaceType == NetworkInterfaceType.Ethernet
                        || network.NetworkInterfaceType == NetworkInterfaceType.Wireless80211))
                .SelectMany(network => network.GetIPProperties().UnicastAddresses)
                .Select(a => a.Address)
                .Where(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
                    && !System.Net.IPAddress.IsLoopback(a))
                .FirstOrDefault();
            if (address is not null) RoomAddressInput.Text = address + ":25565";
        }
        catch (Exception ex) when (ex is System.Net.NetworkInformation.NetworkInformationException
            or System.Net.Sockets.SocketException)
        {
        }
    }

    /// <summary>
    /// Reads the lowercase keys that LoaderKey produces. Any other string, including "vanilla",
    /// shows as 原版. Matching is case-sensitive.
    /// </summary>
    private static string LoaderText(string loader) => loader switch
    {
        "fabric" => "Fabric",
        "forge" => "Forge",
        "neoforge" => "NeoForge",
        "optifine" => "OptiFine",
        _ => "原版",
    };

    /// <summary>
    /// Any LoaderKind not listed here becomes "vanilla". The room server and DescribeJoin compare
    /// these strings.
    /// </summary>
    private string LoaderKey(GameInstance instance) => instance.EffectiveLoader switch
    {
        LoaderKind.Fabric => "fabric",
        LoaderKind.Forge => "forge",
        LoaderKind.NeoForge => "neoforge",
        LoaderKind.OptiFine => "optifine",
        _ => "vanilla",
    };

    /// <summary>
    /// Sends only active mods. A blank Id falls back to the file name without its extension, so
    /// "sodium-0.5.jar" becomes "sodium-0.5", and a null Version becomes "". Sorting happens before
    /// Take(150), so the mods kept are the first 150 alphabetically.
    /// </summary>
    private AppRoomMod[] CollectRoomMods(GameInstance instance)
    {
        // An instance without mod support reports an empty mod list.
        if (!instance.SupportsMods) return [];
        try
        {
            return new LocalMods(ActiveGameDirectory(instance)).Read(false)
                .Where(mod => mod.Active)
                .Select(mod => new AppRoomMod(
                    string.IsNullOrWhiteSpace(mod.Id) ? Path.GetFileNameWithoutExtension(mod.FileName) : mod.Id,
                    mod.Version ?? ""))
                .OrderBy(mod => mod.Id, StringComparer.OrdinalIgnoreCase)
                .Take(150)
                .ToArray();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A failed read also yields an empty list, so room creation and joining still go
            // ahead.
            return [];
        }
    }

    private async void CreateRoomClicked(object sender, RoutedEventArgs e)
    {
        if (Busy) return;
        // Only one room is hosted at a time; a non-empty _roomCode means one is live.
        if (_roomCode is { Length: > 0 })
        {
            Status("已经有一个房间在运行，请先关闭。", error: true);
            return;
        }
        if (Current is not { } instance)
        {
            Status("请先在实例页创建一个实例，再创建联机房间。", error: true);
            return;
        }
        var address = RoomAddressInput.Text.Trim();
        // The address is checked before any network call, because guests connect with this exact
        // string.
        if (!GameService.IsValidServerAddress(address))
        {
            Status("请填写联机地址（例如 192.168.1.10:25565），朋友加入后会用这个地址连接。", error: true);
            return;
        }
        // The button is disabled to block a second create while the request is in flight; finally
        // re-enables it on every exit path.
        CreateRoomButton.IsEnabled = false;
        try
        {
            var info = new AppRoomInfo(instance.Name + " 的房间", instance.Version, LoaderKey(instance),
                CollectRoomMods(instance), address);
            // The request uses the window lifetime token, so closing the window cancels it and
            // lands in the catch below.
            var created = await AppFeed.CreateRoomAsync(info, _lifetime.Token);
            _roomCode = created.Code;
            RoomStateTitle.Text = "房间已创建";
            RoomStateDetail.Text = "联机地址：" + address + "。把房号私下发给朋友，朋友在「加入房间」输入房号即可校验并进入；30 分钟无心跳自动过期。";
            RoomCodeText.Text = created.Code;
            RoomActiveActions.Visibility = Visibility.Visible;
            // _roomCode is set before the heartbeat starts, because every tick reads it.
            StartRoomHeartbeat();
            Status($"房间已创建：{created.Code}（房间列表不公开，请把房号私下发给朋友）", error: false);
        }
        catch (Exception ex) when (ex is HttpRequestException or System.Text.Json.JsonException or InvalidDataException
            or OperationCanceledException)
        {
            // Only the first line of the exception message is shown in the status bar.
            Status("创建房间失败：" + ex.Message.Split('\r', '\n')[0], error: true);
        }
        finally
        {
            CreateRoomButton.IsEnabled = true;
        }
    }

    private void CopyRoomCodeClicked(object sender, RoutedEventArgs e)
    {
        if (_roomCode is not { Length: > 0 } code) return;
        try
        {
            // Clipboard.SetText throws an ExternalException when the clipboard cannot be opened,
            // for example when another process holds it.
            Clipboard.SetText(code);
            Status("已复制房号：" + code);
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.ExternalException)
        {
            Status("无法写入剪贴板，请手动复制房号。", error: true);
        }
    }

    /// <summary>
    /// Network failures while closing are ignored, and local state is reset anyway, so the UI never
    /// stays stuck on a room.
    /// </summary>
    private async void CloseRoomClicked(object sender, RoutedEventArgs e)
    {
        if (_roomCode is not { Length: > 0 } code) return;
        try
        {
            await AppFeed.CloseRoomAsync(code, _lifetime.Token);
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException)
        {
        }
        ResetRoom();
        Status("房间已关闭。");
    }

    /// <summary>
    /// Shared by manual close and heartbeat expiry. Clearing _roomCode also makes any tick already
    /// queued return early.
    /// </summary>
    private void ResetRoom()
    {
        _roomCode = null;
        StopRoomHeartbeat();
        RoomStateTitle.Text = "尚未创建房间";
        RoomStateDetail.Text = "创建房间后把房号私下发给朋友，加入前会自动校验游戏版本、加载器与 Mod 是否一致。房间列表不公开，只有拿到房号的人才能加入。";
        RoomCodeText.Text = "";
        RoomActiveActions.Visibility = Visibility.Collapsed;
    }

    private void StartRoomHeartbeat()
    {
        // One timer is created and reused across rooms. A 30-second beat is far inside the
        // 30-minute expiry shown to the user.
        _roomHeartbeat ??= new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        // Removing the handler before adding it keeps a recreated room from getting two
        // subscriptions and sending double heartbeats.
        _roomHeartbeat.Tick -= RoomHeartbeatTick;
        _roomHeartbeat.Tick += RoomHeartbeatTick;
        _roomHeartbeat.Start();
    }

    /// <summary>
    /// Only stops the timer; the instance is kept for the next StartRoomHeartbeat.
    /// </summary>
    private void StopRoomHeartbeat() => _roomHeartbeat?.Stop();

    /// <summary>
    /// DispatcherTimer ticks run on the UI thread, so ResetRoom can touch controls directly.
    /// </summary>
    private async void RoomHeartbeatTick(object? sender, EventArgs e)
    {
        // The code is re-read on every tick, because the room may have been closed since the timer
        // fired.
        if (_roomCode is not { } code || _lifetime.IsCancellationRequested) return;
        try
        {
            // A true result means the room is still alive; false (a 404) means the server no longer
            // knows it. Other failures throw and wait for the next beat.
            if (await AppFeed.HeartbeatRoomAsync(code, _lifetime.Token)) return;
            // 服务端判定房间已过期/被清理：本地停止心跳并恢复为未创建状态，避免继续向一个不存在的房间发送
            ResetRoom();
            // Reached only when the server answered that it no longer knows the room.
            Status("房间已过期（长时间无心跳），请重新创建。", error: true);
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException)
        {
        }
    }

    // 通过房号加入朋友的房间
    private async void JoinByCodeClicked(object sender, RoutedEventArgs e)
    {
        // Input is normalised before matching: " a1b2c3 " becomes "A1B2C3" and passes, while "AB1"
        // is too short and is rejected.
        var code = RoomJoinCodeInput.Text.Trim().ToUpperInvariant();
        if (!System.Text.RegularExpressions.Regex.IsMatch(code, "^[A-Z0-9]{4,8}$"))
        {
            Status("请输入 4–8 位字母数字房号，例如 A1B2C3。", error: true);
            return;
        }
        if (Current is not { } instance)
        {
            Status("请先在实例页选择一个实例，再加入房间。", error: true);
            return;
        }
        // Joining launches the game, so a running instance would clash with it.
        if (IsRunning(instance))
        {
            Status("该实例的游戏正在运行，请退出后再加入房间。", error: true);
            return;
        }
        JoinByCodeButton.IsEnabled = false;
        try
        {
            // Sends this instance's version, loader key and mod list so the server can compare
            // them against the room.
            var client = new AppRoomClient(instance.Version, LoaderKey(instance), CollectRoomMods(instance));
            var result = await AppFeed.JoinRoomAsync(code, client, _lifetime.Token);
            // A null result means the server did not find the room.
            if (result is null)
            {
                Status("房间不存在或已过期，请核对房号后重试。", error: true);
                return;
            }
            var serverAddress = result.Room?.Address ?? "";
            // Without a valid host address the comparison is still shown, but nothing is launched.
            if (serverAddress.Length == 0 || !GameService.IsValidServerAddress(serverAddress))
            {
                MessageBox.Show(this, DescribeJoin(result) + "\n\n（房主没有登记有效的联机地址，无法自动进入游戏。）",
                    "加入房间", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var message = result.Compatible
                ? $"房号 {code}：配置一致，启动游戏并连接 {serverAddress}？"
                : $"房号 {code} 配置不一致：\n{DescribeJoin(result)}\n\n仍要尝试加入吗？（可能因 Mod/版本不同无法进服）";
            // Returning here on Cancel still runs finally, which re-enables the join button.
            if (MessageBox.Show(this, message, "加入房间", MessageBoxButton.OKCancel,
                result.Compatible ? MessageBoxImage.Question : MessageBoxImage.Warning) != MessageBoxResult.OK) return;
            Status($"正在启动游戏并加入房间 {code}…", error: false);
            // The true argument is the launch flag that QuickPlayClicked names launch.
            await RunGameAsync(instance, true, serverAddress);
        }
        catch (Exception ex) when (ex is HttpRequestException or System.Text.Json.JsonException or InvalidDataException
            or OperationCanceledException)
        {
            Status("加入房间失败：" + ex.Message.Split('\r', '\n')[0], error: true);
        }
        finally
        {
            JoinByCodeButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Unlike joining a room, quick play makes no network call before RunGameAsync, so it does not
    /// disable its button.
    /// </summary>
    private async void QuickPlayClicked(object sender, RoutedEventArgs e)
    {
        var address = QuickPlayAddress.Text.Trim();
        if (!GameService.IsValidServerAddress(address))
        {
            Status("请输入有效的服务器地址，例如 play.example.com:25565。", error: true);
            return;
        }
        if (Current is not { } instance)
        {
            Status("请先在实例页选择一个实例，再直连启动。", error: true);
            return;
        }
        if (IsRunning(instance))
        {
            Status("该实例的游戏正在运行。", error: true);
            return;
        }
        await RunGameAsync(instance, launch: true, serverAddress: address);
    }

    /// <summary>
    /// Version and loader count as different only when they differ ignoring case; a room on 1.20.1
    /// and a client on 1.20.4 produce the version line. Each mod list shows at most 10 names plus
    /// "…".
    /// </summary>
    private static string DescribeJoin(AppJoinResult result)
    {
        if (result.Compatible) return "配置一致：游戏版本、加载器与 Mod 列表都与房间相同，可以进入游戏。";
        var parts = new List<string>();
        if (result.Version is { } version && !string.Equals(version.Room, version.Client, StringComparison.OrdinalIgnoreCase))
            parts.Add($"游戏版本不一致：房间 {version.Room}，你 {version.Client}");
        if (result.Loader is { } loader && !string.Equals(loader.Room, loader.Client, StringComparison.OrdinalIgnoreCase))
            parts.Add($"加载器不一致：房间 {LoaderText(loader.Room)}，你 {LoaderText(loader.Client)}");
        if (result.Missing is { Length: > 0 } missing)
            parts.Add("缺少房间里的 Mod：" + string.Join("、", missing.Take(10)) + (missing.Length > 10 ? "…" : ""));
        if (result.Extra is { Length: > 0 } extra)
            parts.Add("你额外安装了：" + string.Join("、", extra.Take(10)) + (extra.Length > 10 ? "…" : ""));
        if (result.Different is { Length: > 0 } different)
            parts.Add("版本不同的 Mod：" + string.Join("、", different.Take(10)) + (different.Length > 10 ? "…" : ""));
        // Covers a result marked incompatible that carries no detail fields.
        if (parts.Count == 0) parts.Add("配置不一致，请按房间要求调整后再试。");
        return "配置不一致：\n" + string.Join("\n", parts);
    }

    private void NewsClicked(object sender, RoutedEventArgs e)
    {
        ShowPage(NewsPage, NewsNav);
        // Fire-and-forget is safe here only because LoadNewsAsync catches the listed network and
        // parse exceptions itself.
        _ = LoadNewsAsync();
    }

    private async void RefreshNewsClicked(object sender, RoutedEventArgs e) => await LoadNewsAsync();

    private async Task LoadNewsAsync()
    {
        // _loadingNews stops the page opening and the refresh button from starting overlapping
        // loads.
        if (_loadingNews || _lifetime.IsCancellationRequested) return;
        _loadingNews = true;
        RefreshNewsButton.IsEnabled = false;
        try
        {
            var items = (await AppFeed.ReadNewsAsync(_lifetime.Token)).Select(item => new NewsEntry(item)).ToArray();
            NewsList.ItemsSource = items;
            // An empty feed and a failed fetch both show NewsEmpty, with different text.
            NewsEmpty.Visibility = items.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            NewsEmpty.Text = items.Length == 0 ? "暂时没有官方动态，请稍后刷新。" : "";
        }
        catch (Exception ex) when (ex is HttpRequestException or System.Text.Json.JsonException or InvalidDataException
            or OperationCanceledException)
        {
            NewsList.ItemsSource = null;
            NewsEmpty.Visibility = Visibility.Visible;
            NewsEmpty.Text = "无法获取官方动态，请稍后刷新。";
        }
        finally
        {
            _loadingNews = false;
            RefreshNewsButton.IsEnabled = true;
        }
    }

    // 动态链接：只打开 HTTPS 地址
    private void OpenNewsLinkClicked(object sender, RoutedEventArgs e)
    {
        // Only absolute https links open. Relative, http and other schemes return silently.
        if ((sender as FrameworkElement)?.DataContext is not NewsEntry { Link: { Length: > 0 } link }
            || !Uri.TryCreate(link, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps) return;
        try
        {
            // UseShellExecute hands the URL to the default browser; using disposes the returned
            // Process handle straight away.
            using var process = Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch (System.ComponentModel.Win32Exception)
        {
            Status("无法打开默认浏览器。", error: true);
        }
    }

    /// <summary>
    /// With a mod-capable current instance, the skin is configured at once. Otherwise guide mode is
    /// turned on and the user is sent to pick or create an instance.
    /// </summary>
    private async void ConfigureOfflineSkinClicked(object sender, RoutedEventArgs e)
    {
        if (Busy) return;
        if (Current is not null && Current.SupportsMods)
        {
            if (PrepareOfflineSkin() is { } request) await ConfigureOfflineSkinAsync(Current, request);
            return;
        }

        SetOfflineSkinGuide(true);
        if (_data.Instances.Any(item => item.SupportsMods))
        {
            ShowPage(InstancesPage, InstancesNav);
        }
        else
        {
            ShowVersionsForNewInstance();
            // The version catalog is fetched only if it has not been loaded yet.
            if (_versions.Length == 0) await RefreshCatalogAsync();
        }
    }

    /// <summary>
    /// Guide mode changes both guide panels and the create button's label; UpdateControls
    /// re-applies button states.
    /// </summary>
    private void SetOfflineSkinGuide(bool enabled)
    {
        _offlineSkinGuide = enabled;
        OfflineSkinInstanceGuide.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
        OfflineSkinVersionGuide.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
        CreateVersionButton.Content = enabled ? "用此版本创建皮肤实例" : "用此版本新建实例";
        UpdateControls();
    }

    private void CancelOfflineSkinGuideClicked(object sender, RoutedEventArgs e)
    {
        ShowPage(HomePage, HomeNav);
        ConfigureOfflineSkinButton.BringIntoView();
    }

    private async void ConfigureSkinForSelectedInstanceClicked(object sender, RoutedEventArgs e)
    {
        // Acts only while guide mode is on, and guide mode is turned off before the install
        // begins.
        if (!_offlineSkinGuide || Busy || Current is not { SupportsMods: true } instance
            || PrepareOfflineSkin() is not { } request) return;
        SetOfflineSkinGuide(false);
        await ConfigureOfflineSkinAsync(instance, request);
    }

    /// <summary>
    /// With an offline account and a third-party profile, skins come from the skin site, so no
    /// local file or offline name is required and Path may stay null. Otherwise the user may be
    /// asked to pick a skin file, and a valid offline name must be saved. Returns null when either
    /// step fails.
    /// </summary>
    private OfflineSkinRequest? PrepareOfflineSkin()
    {
        bool thirdParty = _data.Launch.Account == AccountMode.Offline && _data.ThirdParty.HasProfile;
        string? skinPath = File.Exists(_data.OfflineSkinPath) ? _data.OfflineSkinPath : null;
        if (skinPath is null && !thirdParty)
        {
            if (!ChooseOfflineSkin()) return null;
            skinPath = _data.OfflineSkinPath;
        }
        if (!thirdParty && !SaveOfflineName())
        {
            // The home page is shown and the name box is focused so the user can correct the
            // invalid name.
            ShowPage(HomePage, HomeNav);
            OfflineNameInput.BringIntoView();
            OfflineNameInput.Focus();
            return null;
        }
        string playerName = thirdParty ? _data.ThirdParty.ProfileName : _data.Launch.OfflineName;
        return new OfflineSkinRequest(skinPath, playerName);
    }

    private async Task ConfigureOfflineSkinAsync(GameInstance instance, OfflineSkinRequest request,
        bool installGame = false)
    {
        string gameDirectory = ActiveGameDirectory(instance);
        // Refuses to change the mod directory while a game process is using it.
        if (IsGameDirectoryInUse(gameDirectory))
        {
            Status("请先退出正在使用此目录的游戏，再配置皮肤。", error: true);
            return;
        }

        // configured becomes true only if InstallAsync completed, so a failed or cancelled install
        // never starts the game.
        bool configured = false;
        await RunOperationAsync(
            $"正在为「{instance.Name}」下载并配置 CustomSkinLoader…",
            async token =>
            {
                await OfflineSkinSetup.InstallAsync(instance, gameDirectory, request.Name, request.Path, token);
                configured = true;
                // A null Path means the skin-site source was configured rather than a local file.
                Status(request.Path is null
                    ? $"已为「{instance.Name}」配置皮肤站皮肤来源，下次启动游戏时生效。"
                    : $"已为「{instance.Name}」中的 {request.Name} 配置本地皮肤。下次启动游戏时生效。");
            });
        // installGame asks for a RunGameAsync call afterwards with launch set to false.
        if (configured && installGame && !_lifetime.IsCancellationRequested)
            await RunGameAsync(instance, false, null);
    }

    private void ShowOnboardingIfNeeded()
    {
        // Nothing is shown once the saved onboarding state is marked completed.
        if (OnboardingState.Load().Completed) return;
        // BeginInvoke defers the modal dialog until the dispatcher finishes its current work. The
        // window receives the task builder itself rather than a fixed list.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            new OnboardingWindow(BuildOnboardingTasks, HandleOnboardingAction) { Owner = this }.ShowDialog();
        }));
    }

    private OnboardingTask[] BuildOnboardingTasks()
    {
        // The account counts as ready with a third-party profile, with a Microsoft session in
        // Microsoft mode, or with a non-empty offline name in any other mode.
        bool accountReady = _data.ThirdParty.HasProfile || (_data.Launch.Account == AccountMode.Microsoft
            ? _userAccount.GetGameSession() is not null
            : _data.Launch.OfflineName.Length > 0);
        bool hasInstance = _data.Instances.Count > 0;
        // A configured Java path, global or on any instance, is enough. Only without one does it
        // run the installed-runtime detector, whose listed exceptions leave hasJava false.
        bool hasJava = _data.JavaPath.Length > 0 || _data.Instances.Any(item => item.JavaPath.Length > 0);
        if (!hasJava)
        {
            try
            {
                hasJava = JavaRuntimeDetector.EnumerateInstalled().Count > 0;
            }
            catch (Exception ex) when (ex is InvalidOperationException or IOException)
            {
            }
        }
        bool played = _data.Instances.Any(item => item.LastPlayed is not null);
        // Finished tasks get empty button text and the Complete action. The backup and help tasks
        // always keep their buttons, and help is always marked done.
        return
        [
            new OnboardingTask("选择游戏账号",
                accountReady ? "账号已就绪：可离线游玩，也可在首页登录外置皮肤站或正版账号。" : "先在首页选择离线昵称，或登录皮肤站/正版账号。",
                accountReady, accountReady ? "" : "去设置账号", accountReady ? OnboardingAction.Complete : OnboardingAction.Account),
            new OnboardingTask("准备一个游戏实例",
                hasInstance ? $"已有 {_data.Instances.Count} 个实例，可直接启动。" : "从「版本」新建实例、导入整合包，或从其他启动器迁移。",
                hasInstance, hasInstance ? "" : "新建实例", hasInstance ? OnboardingAction.Complete : OnboardingAction.NewInstance),
            new OnboardingTask("确认 Java 运行环境",
                hasJava ? "已检测到可用的 Java。" : "未找到 Java：可让启动器自动检测，或在设置中选择 Java。",
                hasJava, hasJava ? "" : "检查 Java", hasJava ? OnboardingAction.Complete : OnboardingAction.CheckJava),
            new OnboardingTask("启动一次游戏",
                played ? "已经成功启动过游戏。" : "启动后会自动做启动前体检，有问题会提示修复。",
                played, played ? "" : "启动游戏", played ? OnboardingAction.Complete : OnboardingAction.Launch),
            new OnboardingTask("开启存档备份",
                _data.AutoWorldBackup ? "退出游戏后会自动备份有变化的存档，可在「世界」页回档。" : "建议开启自动备份，避免存档丢失无法回档。",
                _data.AutoWorldBackup, "查看世界页", OnboardingAction.Worlds),
            new OnboardingTask("遇到问题用场景帮助",
                "卡顿、闪退、报毒、存档丢失等问题都有对应功能，不用翻教程。", true, "使用帮助", OnboardingAction.Help),
        ];
    }
}
