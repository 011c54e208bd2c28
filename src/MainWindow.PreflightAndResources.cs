/*
 * Adds several MainWindow features: the performance prescription dialog, the pre-launch health
 * check, the Modrinth resource page, the security check window and the sidebar toggle. The
 * performance flow reads hardware on a background task and counts top-level mod jars first. It
 * then opens PerformanceWindow with BuildPerfItems and ApplyPerfItem as callbacks, and the
 * prefetched count is handed over once through the _prefetchedMods* fields. The preflight flow
 * merges PreflightCheck results with up to three mod-conflict issues; launch continues when none
 * is an Error, otherwise PreflightWindow decides and runs fixes through ApplyPreflightFix. The
 * resource page keeps its search state in _searchQuery, _searchInstance, _resultItems and
 * _searchTotal, pages by offset, then lists compatible versions and downloads them with their
 * dependencies into the mods folder. Settings changes are made by building a modified copy of
 * _data and passing it to Commit.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shell;
using System.Windows.Threading;
using Application = System.Windows.Application;
using Clipboard = System.Windows.Clipboard;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using ContextMenu = System.Windows.Controls.ContextMenu;
using DataFormats = System.Windows.DataFormats;
using DragDropEffects = System.Windows.DragDropEffects;
using DragEventArgs = System.Windows.DragEventArgs;
using IComparer = System.Collections.IComparer;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using Orientation = System.Windows.Controls.Orientation;
using Path = System.IO.Path;
namespace IxmeTia;
/// <summary>性能处方、游玩统计、启动体检、资源库搜索下载、安全检查与侧栏收起。</summary>
public partial class MainWindow : Window
{
    /// <summary>打开性能处方：后台读硬件+统计模组数，讲清逐项改哪里、怎么改。</summary>
    async void OpenPerformanceClicked(object sender, RoutedEventArgs e)
    {
        // Current is null when no instance is selected, and then nothing opens.
        var item = Current;
        if (item is null) return;
        HardwareInfo hardware;
        // The hardware read runs off the UI thread. Expected exceptions only show a status
        // message; any other exception is also written to the diagnostics log.
        try { hardware = await Task.Run(PerformanceProfile.Read); }
        catch (Exception ex) when (ex is System.Security.SecurityException or IOException or UnauthorizedAccessException or InvalidOperationException) { Status("读取硬件信息失败：" + ex.Message, true); return; }
        catch (Exception ex) { LauncherDiagnostics.Write("性能处方硬件检测失败", ex); Status("读取硬件信息失败：" + ex.Message, true); return; }
        // 打开前先后台统计模组数（IO），避开窗口构建时的同步 IO；失败留默认，不影响体验
        _prefetchedModsReady = false;
        // The directory is stored together with the count so TakeModCount can check they match.
        // The ready flag is set last, so a failure leaves it false and the count is taken
        // synchronously later instead.
        try
        {
            var directory = ResolveGameDirectory(item);
            _prefetchedModsCount = await Task.Run(() => CountMods(directory));
            _prefetchedModsDirectory = directory;
            _prefetchedModsReady = true;
        }
        catch (Exception ex) { LauncherDiagnostics.Write("性能处方模组统计失败", ex); }
        // The window gets callbacks instead of a fixed list. Each call captures this item and this
        // hardware reading, and the callbacks look the instance up again in _data.
        var window = new PerformanceWindow(item.Name, hardware,
            () => BuildPerfItems(item, hardware),
            check => ApplyPerfItem(item, hardware, check)) { Owner = this };
        // The finally block clears the prefetch state, so a count from this session is never
        // reused for a later dialog or a different directory.
        try { window.ShowDialog(); }
        catch (Exception ex) { LauncherDiagnostics.Write("性能处方窗口异常", ex); Status("打开性能处方失败：" + ex.Message, true); }
        finally { _prefetchedModsReady = false; _prefetchedModsDirectory = ""; }
    }

    /// <summary>按「当前实例 + 硬件」构建性能处方项。</summary>
    PerfItem[] BuildPerfItems(GameInstance item, HardwareInfo hardware)
    {
        // The instance is looked up again by Id because a commit from ApplyPerfItem replaces
        // instances in _data with newer copies. The passed item is used if the Id is no longer
        // present.
        var current = _data.Instances.FirstOrDefault(instance => instance.Id == item.Id) ?? item;
        var directory = ResolveGameDirectory(current);
        // An empty instance JavaPath counts as not set.
        var java = current.JavaPath.Length > 0 ? current.JavaPath : _data.JavaPath;   // 实例级优先，否则用全局
        // Only the first build after opening can use the prefetched count, because TakeModCount
        // clears the flag. Later rebuilds count again, so mods installed in the meantime are seen.
        var mods = TakeModCount(directory);
        var memory = _data.Launch.ResolveMemory(current);
        return PerformanceProfile.Recommend(current, hardware, mods, memory, java);
    }

    /// <summary>优先取窗口打开前后台扫描好的模组数（仅当目录匹配时），否则同步统计一次。</summary>
    int TakeModCount(string directory)
    {
        // The directory must match ignoring case; a count taken for another directory is never
        // returned.
        if (_prefetchedModsReady && string.Equals(_prefetchedModsDirectory, directory, StringComparison.OrdinalIgnoreCase))
        {
            // The flag is cleared before returning, so the prefetched value is handed out at most
            // once.
            _prefetchedModsReady = false;
            return _prefetchedModsCount;
        }
        return CountMods(directory);
    }

    /// <summary>统计 mods 目录下的 jar 数量（仅顶层，不解压），失败返回 0。</summary>
    static int CountMods(string gameDirectory)
    {
        try
        {
            var mods = Path.Combine(gameDirectory, "mods");
            // Only .jar files directly inside mods are counted; a missing folder or an IO or
            // access failure gives 0.
            return Directory.Exists(mods) ? Directory.GetFiles(mods, "*.jar").Length : 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return 0; }
    }

    /// <summary>应用单条性能处方动作。</summary>
    void ApplyPerfItem(GameInstance item, HardwareInfo hardware, PerfItem check)
    {
        var current = _data.Instances.FirstOrDefault(instance => instance.Id == item.Id) ?? item;
        var directory = ResolveGameDirectory(current);
        var java = current.JavaPath.Length > 0 ? current.JavaPath : _data.JavaPath;
        switch (check.Action)
        {
            case PerfAction.AdjustMemory:
            {
                // This recounts the mods instead of taking the prefetched value, so the
                // recommendation reflects the folder as it is now.
                var recommended = PerformanceProfile.RecommendMemoryMb(hardware, CountMods(directory));   // 按实际模组数与硬件推荐
                // The memory mode is switched to Instance so that the MemoryMb written below is
                // the value ResolveMemory actually uses; the others keep the memory they run with now.
                var launch = _data.Launch with { MemoryMode = GameMemoryMode.Instance };
                // For example, if ResolveMemory currently gives another instance 4096 MB, that
                // instance is stored with MemoryMb 4096 and keeps running with it under the
                // Instance mode.
                var instances = _data.Instances
                    .Select(instance => instance with { MemoryMb = instance.Id == current.Id ? recommended : _data.Launch.ResolveMemory(instance) })
                    .ToList();
                // Commit reports success as a bool; a status message appears only when the commit
                // took effect.
                if (Commit(_data with { Launch = launch, Instances = instances })) Status($"已把「{current.Name}」内存调整为 {recommended} MB。");
                break;
            }
            case PerfAction.GpuPreference:
                // ApplyGpuPreference returns a message in both outcomes; a false result shows it
                // as an error.
                if (PerformanceProfile.ApplyGpuPreference(java, out var gpuMessage)) Status(gpuMessage);
                else Status(gpuMessage, true);
                break;
            case PerfAction.ApplyJvm:
            {
                // The prescription is sized from the memory the instance resolves to now, not from
                // a recommended value.
                var prescription = PerformanceProfile.BuildJvmPrescription(_data.Launch.ResolveMemory(current), CountMods(directory));
                // Existing JVM arguments are replaced only after the user answers Yes; any other
                // answer leaves the instance unchanged.
                if (current.JvmArguments.Length > 0 && MessageBox.Show(this, "该实例已有 JVM 参数，是否用性能处方替换？", "JVM 处方", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) break;
                if (ReplaceInstance(current with { JvmArguments = prescription })) { Status("已应用 JVM 处方（G1GC 调优参数），下次启动生效。"); RefreshInstances(); }
                break;
            }
            case PerfAction.InstallMods:
                // This is not awaited; InstallOptimizationModsAsync reports its own outcome
                // through Status.
                _ = InstallOptimizationModsAsync(current);
                break;
            case PerfAction.OpenJavaSettings:
                // The settings page is shown first so the category can then be selected on it.
                ShowPage(SettingsPage, SettingsNav);
                ApplySettingsCategory("启动");
                Status("请在设置中选择 Java，或在实例页单独指定。");
                break;
            case PerfAction.OpenMods:
                OpenLocation(Path.Combine(directory, "mods")); break;
        }
    }

    /// <summary>安装推荐优化模组到实例的 mods 目录。</summary>
    async Task InstallOptimizationModsAsync(GameInstance item)
    {
        var directory = ResolveGameDirectory(item);
        // Installing is refused while the game directory is in use.
        if (IsGameDirectoryInUse(directory)) { Status("请先退出游戏，再安装优化模组。", true); return; }
        if (!_data.DownloadsAllowed) { Status("游戏下载已关闭（设置 → 下载源），无法安装优化模组。", true); return; }
        // This is set only inside the operation lambda, so it shows whether the install ran to the
        // end.
        int? installed = null;
        await RunOperationAsync("正在安装推荐优化模组…", async token =>
        {
            // Progress is published by swapping the whole _progress record atomically. It carries
            // only the message, with zero for done and total.
            installed = await OptimizationMods.InstallAsync(item, directory, message => Interlocked.Exchange(ref _progress, new GameProgress(message, 0, 0)), token);
        });
        // installed stays null when the install failed, was cancelled or did not run.
        if (installed is null) return;
        // A count of 0 means nothing needed downloading, which gets its own message.
        Status(installed > 0 ? $"已安装 {installed} 个优化模组文件，下次启动生效（可在 Mod 管理里查看）。" : "推荐优化模组已是新版本或没有兼容版本，无需下载。");
    }

    /// <summary>打开游玩统计窗口。</summary>
    void OpenPlayStatsClicked(object sender, RoutedEventArgs e)
    {
        // The window is modal and owned by the main window.
        new PlayStatsWindow { Owner = this }.ShowDialog();
    }

    /// <summary>体检通过返回 true；有阻塞项则打开带「一键修复」的弹窗。</summary>
    internal async Task<bool> EnsurePreflightAsync(GameInstance item)
    {
        PreflightItem[] items;
        // The checks are built on the thread pool. If building throws, the failure is logged and
        // true is returned, so a broken check never blocks launch.
        try { items = await Task.Run(() => BuildPreflightItems(item)); }
        catch (Exception ex) { LauncherDiagnostics.Write("启动体检构建失败", ex); return true; }   // 体检自身故障不阻断启动
        var errors = items.Count(check => check.Level == PreflightLevel.Error);
        var warnings = items.Count(check => check.Level == PreflightLevel.Warning);
        // Warnings alone only produce a status hint; an Error item is what opens the window.
        if (errors == 0)
        {
            if (warnings > 0) Status($"启动体检通过（{warnings} 个建议项），可在实例页「启动体检」查看详情。");
            return true;
        }
        // ShowDialog returns bool?; both false and null count as do not launch.
        return new PreflightWindow(item.Name, () => BuildPreflightItems(item), check => ApplyPreflightFix(item, check)) { Owner = this }.ShowDialog() == true;
    }

    /// <summary>体检：返回 true 可继续启动；有阻塞项则打开带修复的弹窗。</summary>
    bool EnsurePreflight(GameInstance item)
    {
        // This is the synchronous form of EnsurePreflightAsync. It runs on the calling thread and
        // does not catch exceptions thrown while building the items.
        var items = BuildPreflightItems(item);
        var errors = items.Count(check => check.Level == PreflightLevel.Error);
        var warnings = items.Count(check => check.Level == PreflightLevel.Warning);
        if (errors == 0)
        {
            if (warnings > 0) Status($"启动体检通过（{warnings} 个建议项），可在实例页「启动体检」查看详情。");
            return true;
        }   // 有建议项但没阻塞：只提示、不弹窗
        return new PreflightWindow(item.Name, () => BuildPreflightItems(item), check => ApplyPreflightFix(item, check)) { Owner = this }.ShowDialog() == true;
    }

    /// <summary>
    /// Builds the full check list: the base environment checks first, then up to three mod-conflict
    /// issues added as OpenMods items.
    /// </summary>
    PreflightItem[] BuildPreflightItems(GameInstance item)
    {
        // Looked up again in _data, as BuildPerfItems does: an applied fix may have committed a newer copy.
        item = _data.Instances.FirstOrDefault(instance => instance.Id == item.Id) ?? item;
        var directory = ResolveGameDirectory(item);
        var java = item.JavaPath.Length > 0 ? item.JavaPath : _data.JavaPath;
        var memory = _data.Launch.ResolveMemory(item);
        // The recommended memory is a quarter of physical memory, kept between 2048 and 8192 MB.
        // For example, 16384 gives 4096, 4096 gives 1024 and is raised to 2048, and 65536 gives
        // 16384 and is cut to 8192.
        var recommended = Math.Clamp(PreflightCheck.PhysicalMemoryMb() / 4, 2048, 8192);
        PreflightItem[] result;
        // If the base checks throw, a single Warning item takes their place, so the checker's own
        // failure is shown without blocking launch.
        try { result = PreflightCheck.Run(item, directory, java, memory, recommended); }
        catch (Exception ex)
        {
            LauncherDiagnostics.Write("启动体检基础检查失败", ex);
            result = [new PreflightItem("体检", "环境检查未能完成：" + ex.Message, PreflightLevel.Warning, PreflightFix.None, "")];
        }
        var list = new List<PreflightItem>(result);
        try
        {
            // Info issues are dropped. The rest are sorted by descending ConflictLevel value and
            // at most three are kept; conflict Errors become preflight Errors and everything else
            // becomes a Warning.
            foreach (var issue in ModConflictScan.Analyze(directory, item.EffectiveLoader.ToString()).Issues.Where(issue => issue.Level != ConflictLevel.Info).OrderByDescending(issue => issue.Level).Take(3))
                list.Add(new PreflightItem("模组冲突：" + issue.Title, issue.Detail, issue.Level == ConflictLevel.Error ? PreflightLevel.Error : PreflightLevel.Warning, PreflightFix.OpenMods, "打开 mods 目录"));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException) { }
        catch (Exception ex) { LauncherDiagnostics.Write("启动体检模组扫描失败", ex); }
        return [.. list];
    }

    /// <summary>
    /// Carries out the fix attached to a check item; fixes that change memory go through Commit,
    /// and the others open a page, a folder or an install.
    /// </summary>
    void ApplyPreflightFix(GameInstance item, PreflightItem check)
    {
        switch (check.Fix)
        {
            case PreflightFix.Reinstall:
                Status("开始修复安装「" + item.Name + "」…");
                // An install alone skips the preflight, which would only report the missing files
                // again. The task is not awaited.
                _ = RunGameAsync(item, false);
                break;
            case PreflightFix.JavaSettings:
                ShowPage(SettingsPage, SettingsNav);
                ApplySettingsCategory("启动");
                Status("请在设置中选择合适的 Java（实例页也可单独指定 Java）。");
                break;
            case PreflightFix.MemoryAdjust:
                // This uses the same quarter-of-physical-memory rule, clamped to 2048–8192, as
                // BuildPreflightItems, so the fix applies the value the check recommended.
                var physical = PreflightCheck.PhysicalMemoryMb();
                var recommended = Math.Clamp(physical / 4, 2048, 8192);
                // Under the Instance mode the others keep the memory they run with now.
                var launch = _data.Launch with { MemoryMode = GameMemoryMode.Instance };
                // As in ApplyPerfItem, every other instance gets its current resolved memory
                // written into MemoryMb.
                var instances = _data.Instances
                    .Select(instance => instance with { MemoryMb = instance.Id == item.Id ? recommended : _data.Launch.ResolveMemory(instance) })
                    .ToList();
                if (Commit(_data with { Launch = launch, Instances = instances })) Status($"已把「{item.Name}」内存调整为 {recommended} MB。");
                break;
            case PreflightFix.OpenGameDirectory:
                OpenLocation(ResolveGameDirectory(item)); break;
            case PreflightFix.OpenCrashReports:
                OpenLocation(Path.Combine(ResolveGameDirectory(item), "crash-reports")); break;
            case PreflightFix.OpenMods:
                OpenLocation(Path.Combine(ResolveGameDirectory(item), "mods")); break;
        }
    }

    /// <summary>手动打开体检（独立于启动流程；成功则继续启动）。</summary>
    async void OpenPreflightClicked(object sender, RoutedEventArgs e)
    {
        // Nothing opens when no instance is selected.
        if (Current is not { } item) return;
        // The result is discarded: this call only logs a failure early, and the window computes
        // its own items through the callback.
        try { await Task.Run(() => BuildPreflightItems(item)); }
        catch (Exception ex) { LauncherDiagnostics.Write("启动体检预检失败", ex); }   // 预检失败也打开（由窗口内再算一次）
        var window = new PreflightWindow(item.Name, () => BuildPreflightItems(item), check => ApplyPreflightFix(item, check)) { Owner = this };
        // When the window returns true, the game is launched without running the check again,
        // since it was just passed. The launch task is not awaited.
        if (window.ShowDialog() == true) _ = RunGameAsync(item, skipPreflight: true);
    }
    /// <summary>
    /// Returns an instance only if the picker holds a Guid that still matches an instance in _data
    /// which supports mods; otherwise null.
    /// </summary>
    GameInstance? ResourceInstance =>
        ResourceInstancePicker.SelectedValue is Guid id
            ? _data.Instances.Find(item => item.Id == id && item.SupportsMods)
            : null;

    void ResourcesClicked(object sender, RoutedEventArgs e) => ShowResources();

    void ShowResources()
    {
        ShowPage(ResourcesPage, ResourcesNav);
        // The flag stops ResourceInstanceChanged from clearing results while ItemsSource and
        // SelectedItem are reset here.
        _syncingResourceInstance = true;
        ResourceInstancePicker.ItemsSource = _data.Instances.Where(item => item.SupportsMods).ToArray();
        // The previous selection is kept if still valid, otherwise the first mod-capable instance
        // is chosen, or none if there is none.
        ResourceInstancePicker.SelectedItem = ResourceInstance ?? _data.Instances.FirstOrDefault(item => item.SupportsMods);
        _syncingResourceInstance = false;
        UpdateResourceControls();
    }

    void ResourceInstanceChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_syncingResourceInstance) return;
        // Results and versions are cleared because they were filtered for the old instance's game
        // version and loader.
        _resultItems.Clear(); _resourceVersions = [];
        ResourceResults.ItemsSource = null; ResourceVersions.ItemsSource = null;
        UpdateResourceControls();
    }

    void ResourceSearchKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    { if (e.Key == System.Windows.Input.Key.Enter) SearchResourcesClicked(sender, e); }

    async void SearchResourcesClicked(object sender, RoutedEventArgs e)
    {
        var query = ResourceSearch.Text.Trim();
        // A search needs both a non-empty query and a mod-capable instance; the summary text says
        // which one is missing.
        if (query.Length == 0 || ResourceInstance is not { } instance)
        {
            ResourceSummary.Text = query.Length == 0 ? "请输入要搜索的 Mod 名称。" : "请先创建 Fabric、Forge 或 NeoForge 实例。";
            return;
        }
        // The query and instance are stored so that "more" pages keep using them even if the text
        // box or picker changes.
        _searchQuery = query; _searchInstance = instance;
        await SearchPageAsync(0);
    }

    async void MoreResourcesClicked(object sender, RoutedEventArgs e)
    {
        // The offset is the number of results already loaded; for example, with 20 shown, the next
        // page starts at 20.
        await SearchPageAsync(_resultItems.Count);
    }

    async Task SearchPageAsync(int offset)
    {
        var instance = _searchInstance;
        if (instance is null) return;
        await RunOperationAsync("正在搜索 Modrinth…", async token =>
        {
            var result = await ModrinthApi.SearchAsync(_searchQuery, instance.Version, instance.EffectiveLoader, offset, token);
            // The token is checked after the request and before any UI state is changed.
            token.ThrowIfCancellationRequested();
            _searchTotal = result.TotalHits;
            // Offset 0 is a new search, so the old results and versions are dropped first.
            if (offset == 0) { _resultItems.Clear(); _resourceVersions = []; ResourceVersions.ItemsSource = null; }
            _resultItems.AddRange(result.Hits.Select(hit => new ModrinthItem(hit)));
            // A new array is assigned each time so the list control receives a fresh source.
            ResourceResults.ItemsSource = _resultItems.ToArray();
            // Icons are fetched only for the newly added items, and the task is not awaited.
            _ = LoadModrinthIconsAsync(_resultItems.Skip(offset).ToArray());
            ResourceSummary.Text = _searchTotal == 0
                ? $"没有找到与「{_searchQuery}」匹配且兼容 {instance.Version} 的 Mod。"
                : $"共 {_searchTotal} 个结果，已显示 {_resultItems.Count} 个。点击结果查看兼容版本。";
            UpdateResourceControls();
        });
    }

    /// <summary>逐项懒加载 Modrinth 图标并冻结 BitmapImage 供跨线程复用。</summary>
    async Task LoadModrinthIconsAsync(IEnumerable<ModrinthItem> items)
    {
        // Each batch uses its own client with a 12-second timeout, disposed when the loop ends.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(12) };
        foreach (var item in items)
        {
            var url = item.Hit.IconUrl;
            // Items without an icon URL are skipped, and so is every remaining item once the
            // window's lifetime token is cancelled.
            if (url is not { Length: > 0 } || _lifetime.IsCancellationRequested) continue;
            try
            {
                // The static cache is keyed by URL, so an icon is downloaded at most once for all
                // searches that reach this point.
                if (!ModrinthItem.IconCache.TryGetValue(url, out var icon))
                {
                    var bytes = await http.GetByteArrayAsync(url, _lifetime.Token);
                    // Empty responses and responses over 2 MiB (2,097,152 bytes) are skipped.
                    if (bytes.Length == 0 || bytes.Length > 2 * 1024 * 1024) continue;
                    using var stream = new MemoryStream(bytes);
                    var decoded = new BitmapImage();
                    decoded.BeginInit();
                    // OnLoad reads the whole stream during EndInit, so the MemoryStream can be
                    // disposed afterwards.
                    decoded.CacheOption = BitmapCacheOption.OnLoad;
                    decoded.DecodePixelWidth = 64;   // 只解码缩略图尺寸
                    decoded.StreamSource = stream;
                    decoded.EndInit();
                    // A frozen image can be used from any thread, which allows it to be shared
                    // through the cache.
                    decoded.Freeze();
                    icon = decoded;
                    ModrinthItem.IconCache[url] = icon;
                }
                item.SetIcon(icon);
            }
            catch (Exception ex) when (ex is HttpRequestException or IOException or NotSupportedException or FormatException or OperationCanceledException) { }
        }
    }

    async void ResourceResultSelected(object sender, SelectionChangedEventArgs e)
    {
        // A version list is loaded only when a result and a valid instance are both selected.
        if (ResourceResults.SelectedItem is not ModrinthItem selected || ResourceInstance is not { } instance) return;
        await RunOperationAsync("正在读取版本列表…", async token =>
        {
            _resourceVersions = await ModrinthApi.GetVersionsAsync(selected.Hit.ProjectId, instance.Version, instance.EffectiveLoader, token);
            token.ThrowIfCancellationRequested();
            ResourceVersions.ItemsSource = _resourceVersions;
            // The first version is preselected when there is one; otherwise the selection is
            // cleared.
            ResourceVersions.SelectedIndex = _resourceVersions.Length > 0 ? 0 : -1;
            ResourceSummary.Text = _resourceVersions.Length == 0
                ? $"{selected.Title} 没有兼容 {instance.Version} · {instance.EffectiveLoader} 的版本。"
                : $"{selected.Title} 兼容版本 {_resourceVersions.Length} 个。";
        });
    }

    void ResourceVersionSelected(object sender, SelectionChangedEventArgs e) => UpdateResourceControls();

    async void DownloadResourceVersionClicked(object sender, RoutedEventArgs e)
    {
        if (ResourceVersions.SelectedItem is not ModrinthVersion version || ResourceInstance is not { } instance)
        {
            ResourceSummary.Text = "请先在搜索结果中选择 Mod，再选择要下载的版本。";
            return;
        }
        // Downloading is refused while the game directory is in use.
        if (IsGameDirectoryInUse(ActiveGameDirectory(instance))) { ResourceSummary.Text = "游戏正在运行，退出后可下载。"; return; }
        if (!_data.DownloadsAllowed) { ResourceSummary.Text = "下载已关闭（设置 → 下载源）。"; return; }
        await RunOperationAsync("正在下载 " + version.Name + "…", async token =>
        {
            // The chosen version is expanded together with its required dependencies.
            var downloads = await ModrinthApi.ExpandDependenciesAsync(version, instance.Version, instance.EffectiveLoader, token);
            // SHA-1 hashes track the files already queued, so optional dependencies that share
            // files with them are added only once.
            var seen = new HashSet<string>(downloads.Select(item => item.Sha1));
            var optional = await ModrinthApi.GetOptionalDependenciesAsync(version, instance.Version, instance.EffectiveLoader, token);
            if (optional.Count > 0)
            {
                var dialog = new ModrinthDepsDialog(optional) { Owner = this };
                // Optional dependencies are added only when the user confirms the dialog; each
                // chosen one is expanded with its own dependencies.
                if (dialog.ShowDialog() == true)
                    foreach (var chosen in dialog.SelectedVersions)
                        foreach (var item in await ModrinthApi.ExpandDependenciesAsync(chosen, instance.Version, instance.EffectiveLoader, token))
                            if (seen.Add(item.Sha1)) downloads.Add(item);
            }
            token.ThrowIfCancellationRequested();
            // An empty list becomes an exception, which ends the operation.
            if (downloads.Count == 0) throw new InvalidOperationException("没有可下载的文件。");
            var gameDirectory = ActiveGameDirectory(instance);
            var modsDirectory = Path.Combine(gameDirectory, "mods");
            Directory.CreateDirectory(modsDirectory);
            // The full path of the mods folder is the root for the containment check below.
            var modsRoot = Path.GetFullPath(modsDirectory);
            var projects = await ModrinthApi.GetInstalledProjectsAsync(new LocalMods(gameDirectory).Read(false), token);
            long done = 0;
            foreach (var item in downloads)
            {
                token.ThrowIfCancellationRequested();
                // A filename containing ".." or a rooted path resolves outside mods and is
                // rejected before anything is written.
                var path = Path.GetFullPath(Path.Combine(modsRoot, item.Filename));
                if (!IsInsideDirectory(modsRoot, path))
                    throw new InvalidOperationException($"文件名无效：{item.Filename}");
                // 同名文件（含 .disabled）算已有，不重下、不恢复；依赖项目已装（含旧版）也跳过，所选版本本身照常下载
                if (!File.Exists(path) && !File.Exists(path + ".disabled")
                    && (item.ProjectId == version.ProjectId || !projects.Contains(item.ProjectId)))
                    await ModrinthApi.DownloadAsync(item, path, token);
                // Skipped files also count as done, so progress always reaches downloads.Count.
                done++;
                Interlocked.Exchange(ref _progress, new GameProgress(item.Filename, done, downloads.Count));
            }
            // The reported count includes the files that were skipped because they already
            // existed.
            ResourceSummary.Text = $"已下载 {downloads.Count} 个文件到 Mod 目录，可在「Mod 管理」启用或禁用。";
            Status($"资源库下载完成：{downloads.Count} 个文件。");
        });
    }

    /// <summary>判断完整路径是否位于指定目录之内（不含目录本身）。</summary>
    static bool IsInsideDirectory(string root, string fullPath)
    {
        // For example, with root C:\m, the path C:\m\a.jar gives "a.jar" and returns true;
        // C:\x.jar gives "..\x.jar" and returns false; the root itself gives "." and returns
        // false. A path on another drive comes back rooted and also returns false.
        var relative = Path.GetRelativePath(root, fullPath);
        return relative != "." && relative != ".."
            && !relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal)
            && !relative.StartsWith(".." + Path.AltDirectorySeparatorChar, StringComparison.Ordinal)
            && !Path.IsPathRooted(relative);
    }

    void UpdateResourceControls()
    {
        if (ResourceInstancePicker is null) return;   // Build 前
        var instance = ResourceInstance;
        ResourceSearch.IsEnabled = !Busy && instance is not null;
        SearchResourcesButton.IsEnabled = !Busy && instance is not null;
        ResourceInstancePicker.IsEnabled = !Busy && ResourceInstancePicker.Items.Count > 0;
        DownloadVersionButton.IsEnabled = !Busy && instance is not null && ResourceVersions.SelectedItem is ModrinthVersion;
        // "More" is enabled only when some results are loaded and fewer than the total.
        MoreResourcesButton.IsEnabled = !Busy && instance is not null && _resultItems.Count > 0 && _resultItems.Count < _searchTotal;
        // The button is shown only when the total is over 24.
        MoreResourcesButton.Visibility = _searchTotal > 24 ? Visibility.Visible : Visibility.Collapsed;
        ResourceFacetText.Text = instance is null ? "请先创建 Fabric、Forge 或 NeoForge 实例。" : $"按 {instance.Version} · {instance.EffectiveLoader} 过滤，仅显示兼容版本。";
    }

    void OpenSecurityClicked(object sender, RoutedEventArgs e)
    {
        var item = Current;
        if (item is null) return;
        var directory = ActiveGameDirectory(item);
        if (IsGameDirectoryInUse(directory)) { Status("游戏正在运行，请退出后再做安全检查。", true); return; }
        // An identifier that is not 32 characters long only triggers this notice; the window still
        // opens.
        if (_data.InstallationId.Length != 32) Status("安装标识无效，安全检查仍可使用，但无法举报。");
        new SecurityWindow(item.Name, directory, _data.InstallationId, _remoteSecurity) { Owner = this }.ShowDialog();
    }

    // ---- 侧边栏模式：expanded 展开 / collapsed 收起 ----

    Dictionary<string, Button> SidebarMap() => new()
    {
        ["home"] = HomeNav, ["instances"] = InstancesNav, ["versions"] = VersionsNav, ["mods"] = ModsNav,
        ["packs"] = PacksNav, ["multiplayer"] = MultiplayerNav, ["news"] = NewsNav, ["skins"] = SkinsNav,
        ["worlds"] = WorldsNav, ["datapacks"] = DatapacksNav, ["resources"] = ResourcesNav,
        ["comments"] = CommentsNav, ["settings"] = SettingsNav,
    };

    /// <summary>
    /// Returns the entry's Short label, or the key itself when that label is null.
    /// </summary>
    static string SidebarLabel(string key) => SidebarItems.FirstOrDefault(item => item.Key == key).Short ?? key;

    void SidebarToggleClicked(object sender, RoutedEventArgs e)
    {
        var collapsed = !_sidebarCollapsed;
        // The layout changes whether or not Commit succeeds; only the status message depends on
        // the result.
        ApplySidebarMode(collapsed);
        if (Commit(_data with { SidebarMode = collapsed ? "collapsed" : "expanded" }))
            Status(collapsed ? "侧边栏已收起，点击底部按钮可展开。" : "侧边栏已展开。");
    }
}
