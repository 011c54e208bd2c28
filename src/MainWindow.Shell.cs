/*
 * Builds the main window's shell from the saved data: sidebar buttons are regrouped, reordered and
 * hidden, home cards are placed after the hero, and the custom look is loaded from the appearance
 * folders or a page address. The layout editors write a new `_data` through `Commit` and then
 * re-apply the layout. `ApplyAppearanceAsync` sets `_homeShown` before `ApplyHomeLayout` reads it,
 * and uses a revision counter so that only its newest run touches the window after an await. The
 * onboarding and help windows send their chosen action back through `HandleOnboardingAction`,
 * which opens the matching page or tool.
 */
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace IxmeTia;

/// <summary>外壳：侧栏与主页布局、个性化外观、新手引导与场景帮助。</summary>
public partial class MainWindow
{
    /// <summary>
    /// Matched case-insensitively by `AppearanceFiles`, so a file ending in ".MP3" also counts as
    /// music.
    /// </summary>
    private static readonly string[] MusicExtensions = [".mp3", ".wav", ".wma", ".m4a", ".aac", ".flac"];

    /// <summary>The home mode actually shown; a custom page that cannot be read falls back to Preset.</summary>
    private LauncherHomeMode _homeShown;
    /// <summary>
    /// Path of the background now shown, or null when the default artwork is in use or the chosen
    /// file failed to decode. Setting it to null makes the next appearance pass pick a file at
    /// random again.
    /// </summary>
    private string? _backgroundFile;

    // ---- 侧栏布局 ----

    /// <summary>每个侧栏入口所在的分组；排序在分组内生效。</summary>
    StackPanel SidebarGroup(string key) => key switch
    {
        "home" or "instances" or "versions" => NavGameGroup,
        "comments" or "settings" => NavSystemGroup,
        _ => NavContentGroup,
    };

    /// <summary>
    /// Group label shown in the layout editor's subtitle. Its key cases must match `SidebarGroup`,
    /// or the editor would name a group other than the one the button is placed in.
    /// </summary>
    static string SidebarGroupName(string key) => key switch
    {
        "home" or "instances" or "versions" => "游戏",
        "comments" or "settings" => "系统",
        _ => "内容与社区",
    };

    /// <summary>
    /// Rebuilds the three navigation panels from the saved order and hidden list, then re-applies
    /// remote feature switches and the collapsed or expanded width. It runs again after every
    /// sidebar edit or reset.
    /// </summary>
    private void ApplySidebarCustomization()
    {
        var map = SidebarMap();
        // Locked keys are dropped from the saved hidden list, so a stale or synced list can never
        // hide home or settings.
        var hidden = _data.SidebarHidden.Where(key => !SidebarLocked.Contains(key)).ToHashSet();
        var order = LayoutOrder.Resolve(_data.SidebarOrder, SidebarItems.Select(item => item.Key));
        // Hidden buttons are taken out of the panels rather than collapsed, so the guardian and
        // resource-browser switches, which set Visibility, never bring them back.
        foreach (var group in new[] { NavGameGroup, NavContentGroup, NavSystemGroup })
        {
            // Every sidebar button is removed from each group before any is added back. A button
            // therefore never stays in two places, and never stays in a stale position, when the
            // order changes.
            foreach (var button in map.Values) group.Children.Remove(button);
            // The order is filtered by group, so each panel gets only its own keys, in their saved
            // relative order. Hidden keys are skipped, so they are never added back.
            foreach (var key in order.Where(key => SidebarGroup(key) == group && !hidden.Contains(key)))
                group.Children.Add(map[key]);
        }
        // Only the content group can empty out (home and settings are locked); its divider goes with it.
        NavContentGroup.Visibility = NavDividerContent.Visibility =
            NavContentGroup.Children.OfType<Button>().Any() ? Visibility.Visible : Visibility.Collapsed;
        // The resource browser's entry follows the user's switch from the start, before the feed arrives.
        ApplyRemoteFeatures();
        // Only the exact string "collapsed" collapses the sidebar. Any other saved value,
        // including an empty one, gives the expanded layout.
        ApplySidebarMode(_data.SidebarMode == "collapsed");
    }

    /// <summary>
    /// Switches between a 64-pixel rail and a 200-pixel column. Button text, tooltips, group
    /// headers and the account row are rewritten to match, and `_sidebarCollapsed` records the
    /// state.
    /// </summary>
    private void ApplySidebarMode(bool collapsed)
    {
        _sidebarCollapsed = collapsed;
        SidebarColumn.Width = new GridLength(collapsed ? 64 : 200);
        // Collapsed buttons show the short label and keep the full title as a tooltip.
        foreach (var (key, button) in SidebarMap())
        {
            // `First` throws if a key in `SidebarMap` has no entry in `SidebarItems`, so the two
            // lists must carry the same keys.
            var title = SidebarItems.First(item => item.Key == key).Title;
            button.Content = collapsed ? SidebarLabel(key) : title;
            button.ToolTip = collapsed ? title : null;
            button.HorizontalContentAlignment = collapsed ? HorizontalAlignment.Center : HorizontalAlignment.Left;
        }
        foreach (var header in new[] { NavGroupGame, NavGroupContent, NavGroupSystem })
            header.Visibility = collapsed ? Visibility.Collapsed : Visibility.Visible;
        // When collapsed, the icon column takes the full width and the text column shrinks to
        // zero, which centres the account icon in the rail.
        RailAccountIconColumn.Width = collapsed ? new GridLength(1, GridUnitType.Star) : new GridLength(32);
        RailAccountTextColumn.Width = collapsed ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
        RailAccountText.Visibility = collapsed ? Visibility.Collapsed : Visibility.Visible;
        SidebarToggleLabel.Text = collapsed ? "»" : "« 收起侧栏";
        SidebarToggleButton.ToolTip = collapsed ? "展开侧栏" : null;
        SidebarToggleButton.HorizontalContentAlignment = collapsed ? HorizontalAlignment.Center : HorizontalAlignment.Left;
    }

    private void CustomizeSidebarClicked(object sender, RoutedEventArgs e)
    {
        var groups = new[] { NavGameGroup, NavContentGroup, NavSystemGroup };
        // The resolved order is sorted by group index so the editor lists the game, content and
        // system entries as the panels show them. `OrderBy` is stable, so within a group the saved
        // order stays. Example: the order settings, home, mods becomes home, mods, settings.
        var items = LayoutOrder.Resolve(_data.SidebarOrder, SidebarItems.Select(item => item.Key))
            .OrderBy(key => Array.IndexOf(groups, SidebarGroup(key)))
            .Select(key =>
            {
                var locked = SidebarLocked.Contains(key);
                // The tuple carries key, title, subtitle, visible and can-hide. A locked entry is
                // always shown as visible and cannot be hidden, and its subtitle adds the "always
                // shown" note.
                return (key, SidebarItems.First(item => item.Key == key).Title,
                    SidebarGroupName(key) + (locked ? " · 始终显示" : ""), locked || !_data.SidebarHidden.Contains(key), !locked);
            });
        var editor = new LayoutEditorWindow("自定义侧栏", "调整侧栏入口的顺序与显示。顺序在「游戏 / 内容与社区 / 系统」各分组内生效，主页与设置始终显示。", items,
            SidebarItems.Select(item => item.Key))
        {
            Owner = this
        };
        if (editor.ShowDialog() != true) return;
        // Only entries that can be hidden and were unticked go into the hidden list. If `Commit`
        // fails, nothing is re-applied and the panels keep their old layout.
        if (!Commit(_data with
        {
            SidebarOrder = editor.Items.Select(item => item.Key).ToList(),
            SidebarHidden = editor.Items.Where(item => item.CanHide && !item.Visible).Select(item => item.Key).ToList()
        }))
            return;
        ApplySidebarCustomization();
        Status("侧栏布局已保存。");
    }

    // ---- 主页布局 ----

    Dictionary<string, FrameworkElement> HomeCardMap() => new()
    {
        ["update"] = AppUpdateCard, ["status"] = HomeStatusCards, ["recent"] = RecentPlayRow,
        ["announcements"] = AppAnnouncementsCard, ["recommended"] = RecommendedCard,
        ["community"] = CommunityStatsCard, ["account"] = HomeAccountCard,
    };

    /// <summary>
    /// Places the cards right after the hero according to the saved order and hidden list, and
    /// shows either the hero or the personal page for the home mode in `_homeShown`.
    /// </summary>
    private void ApplyHomeLayout()
    {
        var map = HomeCardMap();
        var hidden = _data.HomeHidden.ToHashSet();
        // The cards follow the hero in the saved order. Hidden ones are taken out of the page, so
        // the feed code that shows a card when it has content cannot bring them back. The account
        // card stays in every mode: sign-in and the offline name are set only there.
        foreach (var card in map.Values) HomePage.Children.Remove(card);
        // Insertion starts just after the hero and advances with each card, so the cards keep the
        // resolved order. If the hero were missing, `IndexOf` would return -1 and the cards would
        // start at the top.
        var at = HomePage.Children.IndexOf(HomeHero) + 1;
        foreach (var key in LayoutOrder.Resolve(_data.HomeLayout, HomeCards.Select(card => card.Key)))
        {
            // Outside Preset mode only the account card is placed. Example: in Local mode with the
            // order update, account, recent, only account is inserted. In Preset mode every card
            // that is not hidden is placed.
            if (key != "account" && (_homeShown != LauncherHomeMode.Preset || hidden.Contains(key))) continue;
            HomePage.Children.Insert(at++, map[key]);
        }
        // The hero shows in Preset and Simple modes. The personal page card shows in Local and
        // Online modes, so each mode shows exactly one of the two.
        HomeHero.Visibility = _homeShown is LauncherHomeMode.Preset or LauncherHomeMode.Simple ? Visibility.Visible : Visibility.Collapsed;
        PersonalHomeCard.Visibility = _homeShown is LauncherHomeMode.Local or LauncherHomeMode.Online ? Visibility.Visible : Visibility.Collapsed;
    }

    private void CustomizeHomeLayoutClicked(object sender, RoutedEventArgs e)
    {
        var items = LayoutOrder.Resolve(_data.HomeLayout, HomeCards.Select(card => card.Key)).Select(key =>
        {
            var card = HomeCards.First(item => item.Key == key);
            // The account card is always listed as visible and cannot be hidden, which matches
            // `ApplyHomeLayout` placing it in every mode.
            return (key, card.Title, card.Subtitle, key == "account" || !_data.HomeHidden.Contains(key), key != "account");
        });
        var hint = "调整主页卡片的顺序与显示，卡片排在横幅下方。";
        // The hint is based on the saved home mode, not on `_homeShown`. A custom page that failed
        // to load and fell back to Preset still gets the note.
        if (_data.Appearance.HomeMode != LauncherHomeMode.Preset)
            hint += "当前主页模式只显示横幅或自定义页面，卡片布局在「预设」模式下生效。";
        var editor = new LayoutEditorWindow("自定义主页", hint, items, HomeCards.Select(card => card.Key)) { Owner = this };
        if (editor.ShowDialog() != true) return;
        if (!Commit(_data with
        {
            HomeLayout = editor.Items.Select(item => item.Key).ToList(),
            HomeHidden = editor.Items.Where(item => item.CanHide && !item.Visible).Select(item => item.Key).ToList()
        }))
            return;
        ApplyHomeLayout();
        Status("主页布局已保存。");
    }

    private void ResetLayoutClicked(object sender, RoutedEventArgs e)
    {
        // Resetting sets the sidebar to expanded and empties every saved order and hidden list.
        // Both layouts are then rebuilt from these empty lists.
        if (!Commit(_data with { SidebarMode = "expanded", SidebarOrder = [], SidebarHidden = [], HomeLayout = [], HomeHidden = [] }))
            return;
        ApplySidebarCustomization();
        ApplyHomeLayout();
        Status("已恢复默认的侧栏与主页布局。");
    }

    // ---- 个性化外观 ----

    private async Task ApplyAppearanceAsync()
    {
        // Each call takes a new revision; after every await a call that is no longer the latest
        // stops, so the last saved look wins.
        var revision = ++_appearanceRevision;
        // The appearance is read once at the start of the run. A newer save starts a newer run,
        // which stops this one at its next revision check.
        var appearance = _data.Appearance;
        string? problem = null;

        // This local copy can drop to Default when the title image is missing or fails to decode,
        // while the saved setting stays unchanged.
        var titleMode = appearance.TitleMode;
        ImageSource? titleImage = null;
        if (titleMode == LauncherTitleMode.Folder)
        {
            // The first image in name order is used as the title, decoded at a height of 64
            // pixels.
            var file = AppearanceFiles("title", ImageExtensions).FirstOrDefault();
            titleImage = file is null ? null : await LoadAppearanceImageAsync(file, height: 64);
            // This run stops if a newer appearance pass started while the image was loading, so an
            // older result never overwrites a newer one.
            if (revision != _appearanceRevision) return;
            if (titleImage is null)
            {
                titleMode = LauncherTitleMode.Default;
                problem = file is null ? "标题图片文件夹中没有图片，已显示默认标题。" : "标题图片无法读取，已显示默认标题。";
            }
        }
        LauncherTitleMark.Visibility = LauncherTitleEnglish.Visibility =
            titleMode == LauncherTitleMode.Default ? Visibility.Visible : Visibility.Collapsed;
        // The custom text is used only in Text mode and only when it is not empty; otherwise the
        // built-in title is shown.
        LauncherTitlePrimary.Text = titleMode == LauncherTitleMode.Text && appearance.TitleText.Length > 0 ? appearance.TitleText : "方境";
        LauncherTitlePrimary.Visibility = titleImage is null ? Visibility.Visible : Visibility.Collapsed;
        LauncherTitleImage.Source = titleImage;
        LauncherTitleImage.Visibility = titleImage is null ? Visibility.Collapsed : Visibility.Visible;

        // The background in use is kept while it is still in the folder; a refresh picks anew.
        var backgrounds = AppearanceFiles("background", ImageExtensions);
        // The current background is kept while its file is still in the folder. Otherwise a random
        // file is picked. Example: with files a, b and c and `_backgroundFile` set to b, b stays;
        // once b is deleted, one of a or c is chosen.
        var background = _backgroundFile is not null && backgrounds.Contains(_backgroundFile) ? _backgroundFile
            : backgrounds.Length > 0 ? backgrounds[Random.Shared.Next(backgrounds.Length)] : null;
        ImageSource? artwork = null;
        if (background is not null)
        {
            artwork = await LoadAppearanceImageAsync(background, width: 1920);
            if (revision != _appearanceRevision) return;
            // `??=` keeps the first problem found, so a title problem takes precedence over a
            // background problem in the status bar.
            if (artwork is null) problem ??= "背景图片无法读取：" + Path.GetFileName(background);
        }
        // A background that failed to decode is forgotten, so the next pass picks again instead of
        // retrying the same file.
        _backgroundFile = artwork is null ? null : background;
        HeroArtwork.ImageSource = artwork ?? _defaultArtwork;
        // Without any artwork the overlay is what keeps the white hero text readable, so it stays.
        // The overlay's brush (both gradient stops) is the background of the hero's inner border.
        ((Border)HomeHero.Child).Background.Opacity = appearance.Overlay || HeroArtwork.ImageSource is null ? 1 : 0;

        if (appearance.Music)
        {
            var tracks = AppearanceFiles("music", MusicExtensions);
            // The track is chosen the same way as the background: the playing file is kept while
            // it is still in the folder, otherwise a random track is picked.
            var track = _playingFile is not null && tracks.Contains(_playingFile) ? _playingFile
                : tracks.Length > 0 ? tracks[Random.Shared.Next(tracks.Length)] : null;
            if (track is null)
            {
                StopBackgroundMusic();
                problem ??= "背景音乐已开启，但音乐文件夹中没有音乐文件。";
            }
            else if (track != _playingFile)
            {
                // Failures arrive later through MediaFailed, which clears _playingFile again.
                _playingFile = track;
                // Playback is started only when the chosen track differs from the one playing, so
                // repeated passes do not restart the music.
                _backgroundMusic.Open(new Uri(track));
                _backgroundMusic.Play();
            }
        }
        else
        {
            StopBackgroundMusic();
        }

        var mode = appearance.HomeMode;
        string? homeText = null;
        if (mode is LauncherHomeMode.Local or LauncherHomeMode.Online)
        {
            // When switching to a custom mode, a loading placeholder is shown and the layout is
            // rebuilt right away, before the slow read finishes.
            if (_homeShown != mode)
            {
                _homeShown = mode;
                PersonalHomeText.Text = "正在加载主页…";
                ApplyHomeLayout();
            }
            homeText = mode == LauncherHomeMode.Local
                ? await ReadLocalHomeAsync(appearance.LocalHome)
                : await ReadOnlineHomeAsync(appearance.OnlineHome);
            // The run also stops once the window's lifetime is cancelled, since both reads use
            // that token and the window may be closing.
            if (revision != _appearanceRevision || _lifetime.IsCancellationRequested) return;
            if (homeText is null)
            {
                problem ??= mode == LauncherHomeMode.Local ? "无法读取本地主页，已显示预设主页。" : "在线主页加载失败，已显示预设主页。";
                // An unreadable custom page falls back to Preset for display only; the saved mode
                // is kept, so the next pass tries again.
                mode = LauncherHomeMode.Preset;
            }
        }
        _homeShown = mode;
        // Null clears the text, an empty page shows a "nothing to display" note, and any other
        // text is shown as it is.
        PersonalHomeText.Text = homeText is null ? "" : homeText.Length > 0 ? homeText : "主页没有可显示的文字。";
        ApplyHomeLayout();
        // The problem is reported only when no operation owns the status bar and the window is not
        // closing.
        if (problem is not null && !Busy && !_lifetime.IsCancellationRequested) Status(problem, true);
    }

    /// <summary>外观文件夹中扩展名符合的文件（按名称排序）；文件夹不存在或读不了时为空。</summary>
    private static string[] AppearanceFiles(string name, string[] extensions)
    {
        var folder = AppearanceFolder(name);
        try
        {
            // Files are filtered by extension and sorted by name ignoring case, so the title image
            // pick does not change between runs. A missing folder gives an empty list.
            return Directory.Exists(folder)
                ? Directory.EnumerateFiles(folder)
                    .Where(file => extensions.Contains(Path.GetExtension(file), StringComparer.OrdinalIgnoreCase))
                    .Order(StringComparer.OrdinalIgnoreCase).ToArray()
                : [];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    /// <summary>
    /// Decoded off the UI thread and frozen, with the file released at once (OnLoad), so the
    /// user can replace it while it is shown. Null when the file cannot be decoded.
    /// </summary>
    private static async Task<ImageSource?> LoadAppearanceImageAsync(string path, int width = 0, int height = 0)
    {
        try
        {
            // The decode runs on a worker thread. `Freeze` is what allows the image created there
            // to be used by the UI thread.
            return await Task.Run(() =>
            {
                var image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                image.UriSource = new Uri(path);
                // Only one decode dimension is set per call, so the image keeps its aspect ratio
                // at a smaller memory cost.
                if (width > 0) image.DecodePixelWidth = width;
                if (height > 0) image.DecodePixelHeight = height;
                image.EndInit();
                image.Freeze();
                return (ImageSource)image;
            });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException
            or FormatException or ExternalException or InvalidOperationException or ArgumentException)
        {
            // A decode failure is logged and returned as null; callers then fall back to the
            // default title or artwork.
            LauncherDiagnostics.Write("外观图片读取失败：" + Path.GetFileName(path), ex);
            return null;
        }
    }

    /// <summary>
    /// Stops playback, releases the file and clears `_playingFile`, so the next appearance pass
    /// treats music as not playing.
    /// </summary>
    private void StopBackgroundMusic()
    {
        _backgroundMusic.Stop();
        _backgroundMusic.Close();
        _playingFile = null;
    }

    private async Task<string?> ReadLocalHomeAsync(string path)
    {
        // An empty path or a missing file returns null, which the caller reports as an unreadable
        // page.
        if (path.Length == 0 || !File.Exists(path)) return null;
        try
        {
            // The file is read with the window's lifetime token, so closing the window cancels the
            // read and also returns null.
            return HomePageText.FromHtml(await File.ReadAllTextAsync(path, _lifetime.Token));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or OperationCanceledException
            or RegexMatchTimeoutException)
        {
            return null;
        }
    }

    private async Task<string?> ReadOnlineHomeAsync(string address)
    {
        // The address is checked again here because synced settings bypass SaveAppearanceClicked.
        if (!ValidHomeAddress(address)) return null;
        try
        {
            using var response = await HomeTextHttp.GetAsync(address, _lifetime.Token);
            // A non-success status throws `HttpRequestException`, which the catch below turns into
            // null.
            response.EnsureSuccessStatusCode();
            return HomePageText.FromHtml(await response.Content.ReadAsStringAsync(_lifetime.Token));
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or RegexMatchTimeoutException
            or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>在线主页只接受不含用户信息的绝对 HTTPS 地址。</summary>
    private static bool ValidHomeAddress(string address) =>
        Uri.TryCreate(address, UriKind.Absolute, out var uri)
        && uri.Scheme == Uri.UriSchemeHttps
        && uri.Host.Length > 0
        && uri.UserInfo.Length == 0;

    private void OpenBackgroundFolderClicked(object sender, RoutedEventArgs e) => OpenLocation(AppearanceFolder("background"));

    /// <summary>
    /// Clearing the current background forces a random pick, which may land on the same file when
    /// it is the only one.
    /// </summary>
    private async void RefreshBackgroundClicked(object sender, RoutedEventArgs e)
    {
        _backgroundFile = null;
        await ApplyAppearanceAsync();
        if (_backgroundFile is not null) Status("已换上背景图片：" + Path.GetFileName(_backgroundFile));
        else if (AppearanceFiles("background", ImageExtensions).Length == 0) Status("背景文件夹中没有图片，已使用默认背景。");
    }

    private void OpenMusicFolderClicked(object sender, RoutedEventArgs e) => OpenLocation(AppearanceFolder("music"));

    private async void RefreshMusicClicked(object sender, RoutedEventArgs e)
    {
        if (!_data.Appearance.Music)
        {
            Status("背景音乐未开启：勾选「播放背景音乐」并保存后即可播放。");
            return;
        }
        // Stopping first clears `_playingFile`, so the pass below picks a track at random again.
        StopBackgroundMusic();
        await ApplyAppearanceAsync();
        if (_playingFile is not null) Status("正在播放背景音乐：" + Path.GetFileName(_playingFile));
    }

    private void OpenTitleFolderClicked(object sender, RoutedEventArgs e) => OpenLocation(AppearanceFolder("title"));

    private void BrowseHomeClicked(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Title = "选择本地主页", Filter = "网页文件|*.html;*.htm|所有文件|*.*" };
        var current = AppearanceLocalHome.Text.Trim();
        // The dialog opens in the folder of the current path only when that file exists.
        if (File.Exists(current)) dialog.InitialDirectory = Path.GetDirectoryName(Path.GetFullPath(current));
        if (dialog.ShowDialog(this) != true) return;
        AppearanceLocalHome.Text = dialog.FileName;
        Status("已选择本地主页，点击「保存」后生效。");
    }

    // ---- 新手引导与场景帮助 ----

    private void HandleOnboardingAction(OnboardingAction action)
    {
        var args = new RoutedEventArgs();
        switch (action)
        {
            case OnboardingAction.Account:
                ShowPage(HomePage, HomeNav);
                HomeAccountExpander.IsExpanded = true;
                // The layout is updated first so the newly expanded account card has its size
                // before `BringIntoView` scrolls to it.
                PageScroller.UpdateLayout();
                HomeAccountCard.BringIntoView();
                break;
            case OnboardingAction.NewInstance:
                ShowVersionsForNewInstance();
                break;
            case OnboardingAction.CheckJava:
                ShowPage(SettingsPage, SettingsNav);
                ApplySettingsCategory("启动");
                PageScroller.UpdateLayout();
                SettingsJavaCard.BringIntoView();
                // After scrolling to the Java card, detection is started as if its button had been
                // clicked.
                DetectJavaClicked(this, args);
                break;
            case OnboardingAction.Launch:
                HomeActionClicked(this, args);
                break;
            case OnboardingAction.Worlds:
                WorldsClicked(this, args);
                break;
            case OnboardingAction.Help:
                OpenHelpClicked(this, args);
                break;
            // The instance tools return silently without a selected instance, so say why here.
            case OnboardingAction.Preflight or OnboardingAction.Performance or OnboardingAction.Security when Current is null:
                ShowPage(InstancesPage, InstancesNav);
                Status("请先新建或选择一个实例。", true);
                break;
            case OnboardingAction.Preflight:
                OpenPreflightClicked(this, args);
                break;
            case OnboardingAction.Performance:
                OpenPerformanceClicked(this, args);
                break;
            case OnboardingAction.Security:
                OpenSecurityClicked(this, args);
                break;
            case OnboardingAction.Skins:
                SkinsClicked(this, args);
                break;
            case OnboardingAction.Multiplayer:
                MultiplayerClicked(this, args);
                break;
            case OnboardingAction.Migrate:
                MigrateLaunchersClicked(this, args);
                break;
            // Only the help window sends None: its "新手引导" scenario, which reopens the guide.
            case OnboardingAction.None:
                OpenOnboarding();
                break;
            // Complete: the step is already done.
        }
    }

    /// <summary>
    /// The tasks are passed as a method group so the guide can rebuild them, and every action it
    /// triggers returns through `HandleOnboardingAction`.
    /// </summary>
    private void OpenOnboarding() =>
        new OnboardingWindow(BuildOnboardingTasks, HandleOnboardingAction) { Owner = this }.ShowDialog();

    private void OpenOnboardingClicked(object sender, RoutedEventArgs e) => OpenOnboarding();

    private void OpenHelpClicked(object sender, RoutedEventArgs e) =>
        new HelpWindow(HandleOnboardingAction, OpenOnboarding) { Owner = this }.ShowDialog();
}
