/*
 * Runs the launcher window's lifecycle and most of its click, selection and drag handlers. On load
 * it locks and reads the launcher data, fills controls from `_data`, shows the cached version
 * catalog, then refreshes the catalog, checks for updates and applies appearance concurrently.
 * Data changes build a `with` copy of `_data` and pass it to `Commit`; on success the list is
 * usually redrawn with `RefreshInstances`. `ShowPage` is the single place that switches pages. The
 * window can only close while no `_operation` is running, unless the session is ending.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Linq;
using System.Security;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Documents;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Controls.Primitives;
using System.Windows.Resources;
using Microsoft.Win32;

namespace IxmeTia;

public partial class MainWindow
{

    /// <summary>
    /// Async void load handler. The `_sessionEndingSubscribed` flag keeps a second load from adding
    /// `AppSessionEnding` twice; `WindowClosing` clears the flag when it unsubscribes.
    /// </summary>
    async void WindowLoaded(object sender, RoutedEventArgs e)
    {
        if (!_sessionEndingSubscribed && Application.Current is { } app)
        {
            app.SessionEnding += AppSessionEnding;
            _sessionEndingSubscribed = true;
        }
        // Takes the lock, loads the data and imports the session in that order. If any of them
        // throws, the window shows the error and closes before any control reads `_data`.
        try
        {
            _dataLock = LauncherData.Lock();
            _data = LauncherData.Load();
            _userAccount.ImportSession(_data.MicrosoftSessionEncrypted);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                this,
                "无法打开启动器数据。请先关闭使用同一数据目录的方境窗口。\n\n" + ex.Message,
                Title,
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            Close();
            return;
        }
        DataPath.Text = LauncherData.Root;
        LauncherVersion.Text = $"当前版本 {AppFeed.Version}";
        JavaPathInput.Text = _data.JavaPath;
        GameService.SetDownloadSource(_data.DownloadSource);
        LoadLaunchSettings();
        LoadAppearanceControls();
        // Maps "always" to index 1 and "never" to index 2. Any other value, including null, maps
        // to 0.
        ErrorReportingMode.SelectedIndex = _data.ErrorReporting switch { "always" => 1, "never" => 2, _ => 0 };
        ApplySidebarCustomization();
        ApplyHomeLayout();
        UpdateDataRootUi();
        AutoWorldBackupCheckBox.IsChecked = _data.AutoWorldBackup;
        ApplyGuardianState();
        UpdateSyncStatus();
        SafetySnapshotCheckBox.IsChecked = _data.SafetySnapshot;
        // Selects the item whose string Tag equals the stored number as text; for example, a keep
        // count of 5 selects the item tagged "5". If no item matches, index 0 is used here and
        // index 1 for world backup retention below.
        foreach (var item in SafetySnapshotKeepSelect.Items.OfType<ComboBoxItem>())
            if (item.Tag is string t && t == _data.SafetySnapshotKeep.ToString()) SafetySnapshotKeepSelect.SelectedItem = item;
        if (SafetySnapshotKeepSelect.SelectedIndex < 0) SafetySnapshotKeepSelect.SelectedIndex = 0;
        foreach (var item in WorldBackupRetentionSelect.Items.OfType<ComboBoxItem>())
            if (item.Tag is string t && t == _data.WorldBackupRetention.ToString()) WorldBackupRetentionSelect.SelectedItem = item;
        if (WorldBackupRetentionSelect.SelectedIndex < 0) WorldBackupRetentionSelect.SelectedIndex = 1;
        // The task is not awaited, so the rest of loading goes on while the stats load.
        _ = LoadCommunityStatsAsync();
        ShowOnboardingIfNeeded();
        LoadDownloadSourceControls();
        UpdateJavaDetail();
        RefreshInstances();
        RefreshThirdPartyControls();
        ResourceBrowserEnabled.IsChecked = _data.EnableResourceBrowser;
        Status("就绪");

        // The on-disk catalog fills the list before the network refresh at the end. A null read
        // gives an empty array. IO or JSON errors only set a status message, and the refresh below
        // replaces the list either way.
        try
        {
            _versions = LauncherData.Read<VersionCatalog>(LauncherData.CatalogPath)?.Versions ?? [];
            ApplyVersionFilter();
        }
        catch (Exception exception) when (exception is IOException or JsonException)
        {
            Status("正在重新获取版本目录。");
        }
        // `RenderCapability.Tier` keeps the rendering tier in its high word, so shifting right by
        // 16 gives the tier number.
        var dpi = VisualTreeHelper.GetDpi(this);
        LauncherDiagnostics.Write(
            $"主窗口已加载：可见={IsVisible}；渲染模式={RenderOptions.ProcessRenderMode}；" +
            $"渲染层级={RenderCapability.Tier >> 16}；屏幕={SystemParameters.PrimaryScreenWidth}x{SystemParameters.PrimaryScreenHeight}；" +
            $"DPI缩放={dpi.DpiScaleX:0.##}x{dpi.DpiScaleY:0.##}");
        // One-shot timer: it stops on its first tick, three seconds after load, and logs whether
        // the window has an HwndSource with a composition target.
        var renderCheck = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        renderCheck.Tick += (_, _) =>
        {
            renderCheck.Stop();
            var source = PresentationSource.FromVisual(this) as System.Windows.Interop.HwndSource;
            LauncherDiagnostics.Write(
                $"渲染检查：HwndSource={source is not null}；组合目标={source?.CompositionTarget is not null}；主页可见={HomePage.IsVisible}");
        };
        renderCheck.Start();
        MicroMotion.FadeIn(HomeHero, 350, 16);
        // The three tasks run at the same time. `RefreshCatalogAsync` sets `_loadingCatalog`, so a
        // Refresh click during this first fetch returns at once.
        await Task.WhenAll(RefreshCatalogAsync(), CheckUpdatesAsync(true), ApplyAppearanceAsync());
    }

    void WindowClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // While an operation runs and the session is not ending, the close is cancelled. The
        // operation is cancelled instead, and `_closingAfterOperation` records that a close was
        // asked for. At session end the window closes at once.
        if (!_sessionEnding && _operation is not null)
        {
            e.Cancel = true;
            _closingAfterOperation = true;
            _operation.Cancel();
            Status("正在取消当前操作…");
            return;
        }
        // Teardown: `_lifetime` is cancelled so a catalog fetch still in flight stops without
        // touching the UI, and the data lock is released last.
        StopPlayReminderSession();
        if (_sessionEndingSubscribed && Application.Current is { } app)
        {
            app.SessionEnding -= AppSessionEnding;
            _sessionEndingSubscribed = false;
        }
        _lifetime.Cancel();
        _backgroundMusic.Close();
        _dataLock?.Dispose();
    }

    void MinimizeClicked(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    void CloseClicked(object sender, RoutedEventArgs e) => Close();
    void MaximizeClicked(object sender, RoutedEventArgs e) => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;

    void HomeClicked(object sender, RoutedEventArgs e) => ShowPage(HomePage, HomeNav);
    void InstancesClicked(object sender, RoutedEventArgs e) => ShowPage(InstancesPage, InstancesNav);
    void VersionsClicked(object sender, RoutedEventArgs e) => ShowPage(VersionsPage, VersionsNav);
    void SettingsClicked(object sender, RoutedEventArgs e) { ShowPage(SettingsPage, SettingsNav); ApplySettingsCategory(_settingsCategory); }

    /// <summary>
    /// Always navigate through here. It hides every page but `page`, marks only `selected` as
    /// "Active", scrolls to the top and fades the page in.
    /// </summary>
    void ShowPage(FrameworkElement page, Button selected)
    {
        // 家长模式：把守时禁止访问的入口（联机/皮肤库/社区评论）重定向回主页
        var guard = GuardianControls.Load();
        // The guardian settings are loaded on every call. A guarded page redirects to `HomePage`,
        // which is never guarded, so the recursion ends after one step.
        if (guard.Enabled && ((page == MultiplayerPage && guard.HideMultiplayer)
            || (page == SkinLibraryPage && guard.HideSkins)
            || (page == CommentsPage && guard.HideComments)))
        {
            ShowPage(HomePage, HomeNav);
            Status("家长模式已隐藏该入口", true);
            return;
        }
        // The offline-skin guide stays on only while the user moves between the instances and
        // versions pages.
        if (_offlineSkinGuide && page != InstancesPage && page != VersionsPage)
            SetOfflineSkinGuide(false);
        // Exactly one of these thirteen pages is visible when `page` is one of them. Passing any
        // other element hides all of them.
        HomePage.Visibility = HomePage == page ? Visibility.Visible : Visibility.Collapsed;
        InstancesPage.Visibility = InstancesPage == page ? Visibility.Visible : Visibility.Collapsed;
        VersionsPage.Visibility = VersionsPage == page ? Visibility.Visible : Visibility.Collapsed;
        ModsPage.Visibility = ModsPage == page ? Visibility.Visible : Visibility.Collapsed;
        PacksPage.Visibility = PacksPage == page ? Visibility.Visible : Visibility.Collapsed;
        MultiplayerPage.Visibility = MultiplayerPage == page ? Visibility.Visible : Visibility.Collapsed;
        NewsPage.Visibility = NewsPage == page ? Visibility.Visible : Visibility.Collapsed;
        SkinLibraryPage.Visibility = SkinLibraryPage == page ? Visibility.Visible : Visibility.Collapsed;
        WorldsPage.Visibility = WorldsPage == page ? Visibility.Visible : Visibility.Collapsed;
        DatapacksPage.Visibility = DatapacksPage == page ? Visibility.Visible : Visibility.Collapsed;
        ResourcesPage.Visibility = ResourcesPage == page ? Visibility.Visible : Visibility.Collapsed;
        CommentsPage.Visibility = CommentsPage == page ? Visibility.Visible : Visibility.Collapsed;
        SettingsPage.Visibility = SettingsPage == page ? Visibility.Visible : Visibility.Collapsed;
        Button[] navs = [HomeNav, InstancesNav, VersionsNav, ModsNav, PacksNav, MultiplayerNav, NewsNav, SkinsNav, WorldsNav, DatapacksNav, ResourcesNav, CommentsNav, SettingsNav];
        foreach (var nav in navs) nav.Tag = ReferenceEquals(nav, selected) ? "Active" : null;
        PageScroller.ScrollToTop();
        MicroMotion.FadeIn(page, 200, 10);
    }

    async void RefreshClicked(object sender, RoutedEventArgs e) => await RefreshCatalogAsync();
    /// <summary>
    /// Re-entry guard: a refresh already running, or a window being closed, makes the call return
    /// without doing anything.
    /// </summary>
    async Task RefreshCatalogAsync()
    {
        if (_loadingCatalog || _lifetime.IsCancellationRequested)
            return;
        _loadingCatalog = true;
        RefreshButton.IsEnabled = false;
        CatalogBadge.Text = "正在更新 Mojang 版本目录…";
        try
        {
            // On success the new list replaces `_versions` and the view is filtered again before
            // the catalog is cached on disk for the next start.
            var catalog = await GameService.FetchCatalogAsync(_lifetime.Token);
            _versions = catalog.Versions;
            ApplyVersionFilter();
            CatalogBadge.Text = "Mojang 版本目录已同步";
            LauncherData.Write(LauncherData.CatalogPath, catalog);
        }
        catch (Exception exception)
        {
            // On failure the previous `_versions` stay. The badge tells an empty list apart from a
            // local one, and the status line is only written when no operation owns it. Errors
            // after cancellation are dropped silently.
            if (!_lifetime.IsCancellationRequested)
            {
                CatalogBadge.Text = _versions.Length == 0 ? "版本目录暂不可用" : "正在使用本地版本目录";
                if (!Busy)
                    Status("版本目录更新失败。" + ErrorText(exception), true);
            }
        }
        finally
        {
            _loadingCatalog = false;
            // Re-enabled only when no operation is running, because an operation keeps the button
            // disabled.
            RefreshButton.IsEnabled = !Busy;
        }
    }

    void VersionFilterChanged(object sender, RoutedEventArgs e) => ApplyVersionFilter();

    void VersionSearchChanged(object sender, TextChangedEventArgs e) => ApplyVersionFilter();

    /// <summary>
    /// Returns early while `VersionList` does not exist yet, since filter and search events can
    /// fire before it is created.
    /// </summary>
    void ApplyVersionFilter()
    {
        if (VersionList is null)
            return;
        var selected = VersionList.SelectedItem as GameVersion;
        // "release" or "snapshot" keeps only that type; null keeps every type.
        string? type = ReleaseFilter.IsChecked == true ? "release" :
                     SnapshotFilter.IsChecked == true ? "snapshot" : null;
        var query = VersionSearch.Text.Trim();
        // The query matches as a case-insensitive substring, so an empty query keeps every
        // version.
        var versions = _versions.Where(version => (type is null || version.Type == type) &&
            version.Id.Contains(query, StringComparison.OrdinalIgnoreCase)).ToArray();
        VersionList.ItemsSource = versions;
        // Selection order: an exact id match for the query, then the version that was selected
        // before, then the first item. For example, the query "1.20" over 1.20.1 and 1.20 selects
        // 1.20.
        VersionList.SelectedItem = versions.FirstOrDefault(item => item.Id.Equals(query, StringComparison.OrdinalIgnoreCase)) ??
                                   versions.FirstOrDefault(item => item.Id == selected?.Id) ?? versions.FirstOrDefault();
        VersionCount.Text = versions.Length > 0 ? $"共 {versions.Length} 个版本" :
            _versions.Length > 0 ? "没有匹配的版本。" : "暂无版本数据，请刷新目录。";
        UpdateControls();
    }

    void VersionSelected(object sender, SelectionChangedEventArgs e) => UpdateControls();

    void NewInstanceClicked(object sender, RoutedEventArgs e)
    {
        ShowVersionsForNewInstance();
    }

    async void ImportModpackClicked(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Title = "导入整合包", Filter = "整合包|*.mrpack;*.zip" };
        if (dialog.ShowDialog(this) != true) return;
        await ImportModpackFromPathAsync(dialog.FileName);
    }

    // 导入整合包文件（.mrpack/.zip 格式自动识别：Modrinth / MultiMC / CurseForge）
    async Task ImportModpackFromPathAsync(string path)
    {
        if (!_data.DownloadsAllowed) { Status("游戏下载已关闭（设置 → 下载源）。已安装的实例仍可启动，本地导入不受影响。", true); return; }
        ModpackFormat format;
        // Only IO, access and invalid-data errors are reported here. Any other exception leaves
        // the method.
        try { format = ModpackImport.DetectFormat(path); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            Status("无法读取整合包。" + ErrorText(exception), true);
            return;
        }
        string gameVersion, name;
        LoaderKind loader;
        string loaderVersion;
        try
        {
            switch (format)
            {
                case ModpackFormat.Mrpack:
                    {
                        var manifest = ModpackImport.ReadManifest(path);
                        (loader, loaderVersion) = ModpackImport.ParseLoader(manifest.Dependencies);
                        // A pack with no "minecraft" dependency throws, and the catch below turns
                        // that into a status message.
                        gameVersion = manifest.Dependencies.GetValueOrDefault("minecraft") ?? throw new InvalidDataException("整合包没有标明 Minecraft 版本。");
                        name = string.IsNullOrWhiteSpace(manifest.Name) ? "整合包 " + gameVersion : manifest.Name.Trim();
                        break;
                    }
                case ModpackFormat.MultiMc:
                    {
                        var pack = MultiMcImport.ReadPack(path);
                        loader = pack.Loader;
                        loaderVersion = pack.LoaderVersion;
                        gameVersion = pack.Version;
                        name = string.IsNullOrWhiteSpace(pack.Name) ? "整合包 " + gameVersion : pack.Name.Trim();
                        break;
                    }
                default:
                    {
                        var manifest = CurseForgeImport.ReadManifest(path);
                        loader = manifest.Loader;
                        loaderVersion = manifest.LoaderVersion;
                        gameVersion = manifest.Version;
                        name = string.IsNullOrWhiteSpace(manifest.Name) ? "整合包 " + gameVersion : manifest.Name.Trim();
                        // A CurseForge pack that lists files needs an API key. Without one the
                        // method returns before an instance is created.
                        if (manifest.Files.Length > 0 && _data.CurseForgeKey.Length == 0)
                        {
                            Status("此整合包需要 CurseForge API Key（设置 → 资源库 → CurseForge API Key）。", true);
                            return;
                        }
                        break;
                    }
            }
        }
        catch (InvalidDataException exception)
        {
            Status("无法导入此整合包。" + exception.Message, true);
            return;
        }
        // Names longer than 48 UTF-16 characters are cut to their first 48; a 60-character name
        // keeps characters 0 to 47.
        name = name.Length > 48 ? name[..48] : name;
        var instance = new GameInstance { Id = Guid.NewGuid(), Name = name, Version = gameVersion, Loader = loader, LoaderVersion = loaderVersion };
        // The instance is appended and selected in a copy of `_data`. If `Commit` returns false,
        // nothing else happens.
        if (!Commit(_data with { Instances = [.. _data.Instances, instance], SelectedInstance = instance.Id })) return;
        RefreshInstances();
        ShowPage(InstancesPage, InstancesNav);
        Status("已创建实例「" + name + "」，开始安装整合包…");
        await RunOperationAsync("正在安装整合包…", async token =>
        {
            string version = await GameService.InstallModpackAsync(instance, path, _data.JavaPath, _data.RuntimePath, token);
            // Uses the `instance` record captured at creation with `InstalledVersion` set, so its
            // other fields are the values from before the install.
            if (ReplaceInstance(instance with { InstalledVersion = version }))
                Status("整合包「" + name + "」已安装。");
        });
    }

    void ShowVersionsForNewInstance()
    {
        ShowPage(VersionsPage, VersionsNav);
        VersionSearch.Focus();
    }

    void VersionDoubleClicked(object sender, MouseButtonEventArgs e)
    {
        // Maps the clicked element to its list item. A double-click outside any item does nothing.
        if (e.OriginalSource is DependencyObject source && ItemsControl.ContainerFromElement(VersionList, source) is ListBoxItem { Content: GameVersion version })
            CreateInstance(version);
    }

    void CreateVersionClicked(object sender, RoutedEventArgs e)
    {
        if (VersionList.SelectedItem is GameVersion version)
            CreateInstance(version);
    }

    /// <summary>
    /// `_offlineSkinGuide` is read once, so the dialog, skin preparation and the later steps all
    /// use the same value. While the guide is on, `PrepareOfflineSkin` must return a skin or
    /// nothing is committed.
    /// </summary>
    async void CreateInstance(GameVersion version)
    {
        if (Busy) return;
        var offlineGuide = _offlineSkinGuide;
        var dialog = new InstanceDialog(version, offlineGuide) { Owner = this };
        if (dialog.ShowDialog() != true || dialog.Instance is not { } instance) return;
        var offlineSkin = offlineGuide ? PrepareOfflineSkin() : null;
        if (offlineGuide && offlineSkin is null) return;
        if (!Commit(_data with { Instances = [.. _data.Instances, instance], SelectedInstance = instance.Id })) return;
        if (offlineGuide) SetOfflineSkinGuide(false);
        RefreshInstances(); ShowPage(InstancesPage, InstancesNav); Status("已创建实例「" + instance.Name + "」。");
        // With a skin, installation is left to `ConfigureOfflineSkinAsync`, which receives the
        // dialog's choice; otherwise the game runs only if the dialog asked to install
        // immediately.
        if (offlineSkin is not null) await ConfigureOfflineSkinAsync(instance, offlineSkin, dialog.InstallImmediately);
        else if (dialog.InstallImmediately) await RunGameAsync(instance, false);
    }

    // 分组方式切换：持久化到 LauncherData.InstanceGroupBy 并立即重渲染。
    void InstanceGroupByChanged(object sender, SelectionChangedEventArgs e)
    {
        // Returns while the combo box does not exist yet. Index 0 and any unknown index mean
        // "Manual", and an unchanged mode commits nothing.
        if (InstanceGroupByInput is null) return;
        var mode = InstanceGroupByInput.SelectedIndex switch { 1 => "Version", 2 => "Loader", 3 => "None", _ => "Manual" };
        if (mode == _data.InstanceGroupBy) return;
        if (Commit(_data with { InstanceGroupBy = mode }))
            RefreshInstances();
    }

    void InstanceItemMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left) return;
        _instanceDragStart = e.GetPosition(null);
        // The item is null when the press was outside any instance card, which stops a drag from
        // starting.
        _instanceDragItem = e.OriginalSource is DependencyObject src
            && ItemsControl.ContainerFromElement(InstanceList, src) is ListBoxItem { DataContext: GameInstance instance }
            ? instance : null;
    }

    void InstanceItemMouseMove(object sender, MouseEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed || _instanceDragItem is null || Busy) return;
        var p = e.GetPosition(null);
        // A drag starts only once the pointer has moved at least the system drag distance on
        // either axis.
        if (Math.Abs(p.X - _instanceDragStart.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(p.Y - _instanceDragStart.Y) < SystemParameters.MinimumVerticalDragDistance) return;
        // The item is cleared before `DoDragDrop`, so one press starts at most one drag.
        var item = _instanceDragItem; _instanceDragItem = null;
        DragDrop.DoDragDrop(InstanceList, new DataObject(item), DragDropEffects.Move);
    }

    void InstanceListDragOver(object sender, DragEventArgs e)
    {
        // Only dragged `GameInstance` data is accepted; anything else shows no drop effect.
        e.Effects = e.Data.GetDataPresent(typeof(GameInstance)) ? DragDropEffects.Move : DragDropEffects.None;
        e.Handled = true;
    }

    void InstanceListDrop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(typeof(GameInstance)) is not GameInstance item || Busy) return;
        // 落点归属的分组：落在某卡片/组头上→归入其组，落在空白处→移出分组（普通）。
        string target = "";
        if (e.OriginalSource is DependencyObject src
            && ItemsControl.ContainerFromElement(InstanceList, src) is ListBoxItem { DataContext: GameInstance hit })
            target = hit.Group;
        // On a group header: the group its instances share.
        else if (e.OriginalSource is FrameworkElement { DataContext: System.Windows.Data.CollectionViewGroup { Items: [GameInstance first, ..] } })
            target = first.Group;
        if (ReplaceInstance(item with { Group = target }))
            Status(target.Length == 0 ? "已把「" + item.Name + "」移出分组。" : $"已把「{item.Name}」加入分组「{target}」。");
    }

    // 设置页左侧导航：按分类显隐各功能区，切换高亮分段按钮。
    void SettingsCategoryClicked(object sender, RoutedEventArgs e)
    {
        // An unknown sender or button name falls back to "账号".
        var category = (sender as Button)?.Name switch
        {
            "SettingsLaunchSegment" => "启动",
            "SettingsDownloadSegment" => "下载",
            "SettingsOtherSegment" => "其他",
            _ => "账号"
        };
        ApplySettingsCategory(category);
    }

    /// <summary>
    /// The category is stored so that `SettingsClicked` restores it on the next visit.
    /// </summary>
    void ApplySettingsCategory(string category)
    {
        if (SettingsPage is null) return;
        _settingsCategory = category;
        var cards = new List<Border>();
        CollectSettingCards(SettingsPage, cards, true);
        foreach (var card in cards)
        {
            // A card whose Tag is missing or not one of the four names counts as "其他". If
            // `category` is none of the four, every card is hidden while the account segment is
            // highlighted.
            var cat = card.Tag is string s && s is "账号" or "启动" or "下载" or "其他" ? s : "其他";
            card.Visibility = cat == category ? Visibility.Visible : Visibility.Collapsed;
        }
        foreach (var b in new[] { SettingsAccountSegment, SettingsLaunchSegment, SettingsDownloadSegment, SettingsOtherSegment })
            b.Tag = ReferenceEquals(b, category switch
            {
                "启动" => SettingsLaunchSegment,
                "下载" => SettingsDownloadSegment,
                "其他" => SettingsOtherSegment,
                _ => SettingsAccountSegment
            }) ? "Active" : null;
        PageScroller.ScrollToTop();
    }

    // 递归收集设置页的功能设置卡（带 Tag 的 Border），跳过各节标题卡（无 Tag）。
    static void CollectSettingCards(DependencyObject parent, List<Border> cards, bool topLevel)
    {
        foreach (var child in LogicalTreeHelper.GetChildren(parent))
        {
            if (child is not DependencyObject d) continue;
            if (d is Border b)
            {
                if (topLevel || b.Tag is string) cards.Add(b);
                else CollectSettingCards(b, cards, false);
            }
            else
            {
                CollectSettingCards(d, cards, false);
            }
        }
    }

    void InstanceSelected(object sender, SelectionChangedEventArgs e)
    {
        // Does nothing while `_syncingSelection` is set. Otherwise it saves the choice and redraws
        // the list, whatever `Commit` returns.
        if (_syncingSelection || sender is not Selector { SelectedItem: GameInstance instance }) return;
        Commit(_data with { SelectedInstance = instance.Id });
        RefreshInstances();
    }
}
