/*
 * Manages one instance's resource packs and shader packs, and also opens the instance tool windows
 * and runs mod bisection. The picked instance, the pack kind and the removed-view checkbox decide
 * what RefreshLocalPacks reads into _localPacks. FilterLocalPacks then applies the search box, and
 * UpdatePackControls decides from the selection, Busy and whether the game is using the directory
 * which actions are allowed. Every edit first goes through EditablePackFiles and ends with a
 * refresh. Bisection runs in rounds: it switches mods, launches the game, waits on _bisectExit for
 * the exit result, records a verdict, and in the end enables the starting mod set again.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace IxmeTia;

public partial class MainWindow
{
    // ---- 资源包与光影 ----

    private GameInstance? PackInstance => PackInstancePicker.SelectedValue is Guid id
        ? _data.Instances.Find(item => item.Id == id)
        : null;

    /// <summary>
    /// Index 1 of the kind dropdown is shader packs; every other index means resource packs.
    /// </summary>
    private bool ViewingShaders => PackKindInput.SelectedIndex == 1;

    private bool ViewingRemovedPacks => RemovedPacksCheck.IsChecked == true;

    private string PackNoun => ViewingShaders ? "光影包" : "资源包";

    /// <summary>
    /// The folder sits under the active game directory, which can be shared, so two instances may
    /// list the same packs.
    /// </summary>
    private LocalPacks GetPackFiles(GameInstance instance)
        => new(ActiveGameDirectory(instance), ViewingShaders ? "shaderpacks" : "resourcepacks");

    private void PacksClicked(object sender, RoutedEventArgs e) => ShowPacks();

    private void ShowPacks()
    {
        // Same preference as the Mods page: the one already picked, then the current one, else
        // the first.
        var previous = PackInstance ?? Current;
        ShowPage(PacksPage, PacksNav);
        // The flag keeps the picker and checkbox handlers quiet while they are reset, so the list
        // is read once below.
        _syncingPackInstance = true;
        PackInstancePicker.ItemsSource = _data.Instances.ToArray();
        // Falls back to the first instance when the earlier one no longer exists, and to null when
        // there are no instances.
        PackInstancePicker.SelectedItem = _data.Instances.FirstOrDefault(item => item.Id == previous?.Id)
            ?? _data.Instances.FirstOrDefault();
        // The page always opens on the active view, never the removed one.
        RemovedPacksCheck.IsChecked = false;
        _syncingPackInstance = false;
        RefreshLocalPacks();
    }

    private void PackInstanceChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_syncingPackInstance) RefreshLocalPacks();
    }

    private void PackKindChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectedIndex="0" in the XAML fires this while the later controls are still being built.
        if (PackList is null || _syncingPackInstance) return;
        RefreshLocalPacks();
    }

    private void PackViewChanged(object sender, RoutedEventArgs e)
    {
        if (PackList is null || _syncingPackInstance) return;
        RefreshLocalPacks();
    }

    private void RefreshPacksClicked(object sender, RoutedEventArgs e) => RefreshLocalPacks();

    private void RefreshLocalPacks()
    {
        // Also covers calls that arrive while the XAML is still being built, like the handlers
        // below.
        if (PackList is null) return;
        // Cleared first, so a missing instance or a read error leaves an empty list instead of the
        // previous instance's packs.
        _localPacks = [];
        string? problem = null;
        string? shader = null;
        var instance = PackInstance;
        if (instance is not null)
        {
            var directory = ActiveGameDirectory(instance);
            var files = GetPackFiles(instance);
            // Both flags are read once, so the whole refresh uses one view even if a control
            // changes during it.
            bool shaders = ViewingShaders, removed = ViewingRemovedPacks;
            // Gives the enabled shader pack's name or null; it is read only for the shader view.
            shader = shaders ? ShaderStatus.Read(directory) : null;
            try
            {
                // A game that never ran has no resourcepacks or shaderpacks folder yet: that is an
                // empty list, not a read error.
                LocalPack[] packs = files.Read(removed, shaders);
                // Removed packs skip MarkEnabledPacks and keep the state and order in which Read
                // returned them.
                _localPacks = removed ? packs : MarkEnabledPacks(directory, packs, shaders, shader);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                problem = $"无法读取{PackNoun}目录。" + ErrorText(exception);
            }
        }
        // No instance shows no text; otherwise a null shader means none is enabled.
        ShaderStatusText.Text = instance is null ? ""
            : shader is null ? "当前未启用光影。光影包由 Iris 或 OptiFine 加载，在游戏的光影设置中切换。"
            : $"当前光影：{shader}（在游戏的光影设置中切换）";
        // Hidden in the resource-pack view even though the text has just been set.
        ShaderStatusText.Visibility = ViewingShaders && instance is not null ? Visibility.Visible : Visibility.Collapsed;
        FilterLocalPacks();
        // Written after FilterLocalPacks, whose summary would otherwise replace the error.
        if (problem is not null) PackSummary.Text = problem;
    }

    /// <summary>
    /// Resource packs take their state from options.txt and are listed by priority, highest first
    /// as in the game; a shader pack is enabled when Iris or OptiFine names it.
    /// </summary>
    private static LocalPack[] MarkEnabledPacks(string directory, LocalPack[] packs, bool shaders, string? shader)
    {
        if (shaders)
            return [.. packs.Select(pack => pack with
            {
                Enabled = shader is not null && pack.FileName.Equals(shader, StringComparison.OrdinalIgnoreCase)
            })];
        var order = PackOptions.ReadResourcePacks(directory);
        // Gives the index of the first options.txt entry that matches the pack, or -1 when the
        // pack is not listed.
        int Priority(LocalPack pack) => Array.FindIndex(order, entry => PackOptions.Matches(entry, pack.FileName));
        // Sorting by descending index puts the last listed entry first and all unlisted packs (-1)
        // after every enabled one. Because the sort is stable, unlisted packs keep their read
        // order. Example: order [a, b] gives b, a, then the unlisted packs.
        return [.. packs.Select(pack => pack with { Enabled = Priority(pack) >= 0 })
            .OrderByDescending(Priority)];
    }

    private void PackSearchChanged(object sender, TextChangedEventArgs e)
    {
        if (PackList is not null) FilterLocalPacks();
    }

    private void FilterLocalPacks()
    {
        string query = PackSearch.Text.Trim();
        // An empty query matches every name, because Contains with an empty string is always true.
        LocalPack[] items = [.. _localPacks.Where(pack => pack.FileName.Contains(query, StringComparison.CurrentCultureIgnoreCase))];
        PackList.ItemsSource = items;
        // Counted over all packs, not only the ones the search shows.
        int enabled = _localPacks.Count(pack => pack.Enabled);
        // The checks run in order: no instance, nothing on disk, nothing matching, then the
        // counts. For example, 3 matches out of 10 packs gives the "shown of total" form.
        PackSummary.Text = PackInstance is null ? "请先创建实例。"
            : _localPacks.Length == 0 ? (ViewingRemovedPacks ? $"没有已移出的{PackNoun}。" : $"此目录暂无{PackNoun}。可导入 ZIP。")
            : items.Length == 0 ? $"没有匹配的{PackNoun}。"
            : (items.Length == _localPacks.Length ? $"共 {items.Length} 项" : $"显示 {items.Length} 项，共 {_localPacks.Length} 项")
                + (ViewingRemovedPacks || ViewingShaders ? "" : $"，已启用 {enabled} 项（按优先级从高到低排在前面）");
        UpdatePackControls();
    }

    private void UpdatePackControls()
    {
        if (PackList is null) return;
        var instance = PackInstance;
        // The active directory can differ from instance.GameDirectory; the shared-directory notice
        // below compares the two.
        string? directory = instance is null ? null : ActiveGameDirectory(instance);
        // The game rewrites options.txt on exit, so nothing is changed while it runs.
        bool inUse = directory is not null && IsGameDirectoryInUse(directory);
        // Busy covers any running operation, so edits wait for that as well as for the game.
        bool editable = directory is not null && !inUse && !Busy;
        bool removed = ViewingRemovedPacks;
        bool resourcePacks = !ViewingShaders;
        // The cast holds because the list is only ever given LocalPack arrays, by
        // FilterLocalPacks.
        LocalPack[] selected = [.. PackList.SelectedItems.Cast<LocalPack>()];
        PackInstancePicker.IsEnabled = !Busy && PackInstancePicker.Items.Count > 0;
        PackKindInput.IsEnabled = !Busy;
        ImportPacksButton.IsEnabled = editable;
        // Browsing controls need only an instance, while changing controls need the stricter
        // editable.
        OpenPackFolderButton.IsEnabled = directory is not null;
        PackSearch.IsEnabled = directory is not null;
        RefreshPacksButton.IsEnabled = directory is not null;
        RemovedPacksCheck.IsEnabled = directory is not null;
        ActivePackActions.Visibility = removed ? Visibility.Collapsed : Visibility.Visible;
        RestorePacksButton.Visibility = removed ? Visibility.Visible : Visibility.Collapsed;
        // Enabling, disabling and ordering edit options.txt, which only lists resource packs; the
        // shader pack is chosen in the game.
        EnablePacksButton.IsEnabled = editable && resourcePacks && selected.Any(pack => !pack.Enabled);
        DisablePacksButton.IsEnabled = editable && resourcePacks && selected.Any(pack => pack.Enabled);
        // Moving needs exactly one selected enabled pack that has a neighbour in that direction,
        // as decided by PackMoveTarget.
        MoveUpPacksButton.IsEnabled = editable && resourcePacks && PackMoveTarget(selected, up: true) is not null;
        MoveDownPacksButton.IsEnabled = editable && resourcePacks && PackMoveTarget(selected, up: false) is not null;
        // Moving out and restoring are offered for both pack kinds and for any non-empty
        // selection.
        MoveOutPacksButton.IsEnabled = editable && selected.Length > 0;
        RestorePacksButton.IsEnabled = editable && selected.Length > 0;
        LocalPacks? files = instance is null ? null : GetPackFiles(instance);
        PackDirectoryPath.Text = (removed ? files?.RemovedDirectory : files?.ActiveDirectory) ?? "";
        // Compared ignoring case; an active directory other than the instance's own is treated as
        // shared.
        bool sharedDirectory = instance is not null
            && !instance.GameDirectory.Equals(directory, StringComparison.OrdinalIgnoreCase);
        // Both notices can show together, joined into one line.
        PackDirectoryNotice.Text = (sharedDirectory ? "共享目录。改动会影响使用此目录的其他实例。" : "")
            + (inUse ? $" 游戏正在使用此目录，退出后可修改{PackNoun}。" : "");
        PackDirectoryNotice.Visibility = sharedDirectory || inUse ? Visibility.Visible : Visibility.Collapsed;
    }

    private void PackSelectionChanged(object sender, SelectionChangedEventArgs e) => UpdatePackControls();

    /// <summary>
    /// The one enabled pack shown next to the single selected one, in the list's priority order:
    /// moving passes it, and any entry the list does not show (vanilla, missing files) between.
    /// </summary>
    private LocalPack? PackMoveTarget(LocalPack[] selected, bool up)
    {
        // Returns null in the removed view, and unless exactly one pack is selected and that pack
        // is enabled.
        if (ViewingRemovedPacks || selected is not [{ Enabled: true } pack]) return null;
        var enabled = _localPacks.Where(item => item.Enabled).ToList();
        // Matched by file name, so the pack is still found after a refresh has replaced the
        // records.
        int index = enabled.FindIndex(item => item.FileName == pack.FileName);
        int target = up ? index - 1 : index + 1;
        // Example: with enabled list [c, b, a] and b selected, up gives c and down gives a; the
        // first item has no up target and the last has no down target.
        return index >= 0 && target >= 0 && target < enabled.Count ? enabled[target] : null;
    }

    private LocalPacks? EditablePackFiles()
    {
        GameInstance? instance;
        // The instance is assigned inside the condition so it is read once. Null means editing is
        // not possible now because of Busy, no instance, or the game using the directory.
        return Busy || (instance = PackInstance) is null || IsGameDirectoryInUse(ActiveGameDirectory(instance))
            ? null : GetPackFiles(instance);
    }

    private async void ImportPacksClicked(object sender, RoutedEventArgs e)
    {
        // The kind is captured before the dialog, so the import matches the view it was started
        // from even if the dropdown changes meanwhile.
        bool shaders = ViewingShaders;
        var dialog = new OpenFileDialog
        {
            Title = shaders ? "导入光影包" : "导入资源包",
            Filter = "ZIP 压缩包|*.zip",
            Multiselect = true
        };
        // Checked again after the dialog, as a game may have started meanwhile.
        if (EditablePackFiles() is null || dialog.ShowDialog(this) != true || EditablePackFiles() is not { } files)
            return;
        await RunOperationAsync($"正在导入{PackNoun}…", token => ImportPackPathsAsync(files, shaders, dialog.FileNames, token));
    }

    // Files are dropped on the pack list as on the mod list.
    private void PacksDragOver(object sender, DragEventArgs e) => ModsDragOver(sender, e);

    private async void PacksDropped(object sender, DragEventArgs e)
    {
        // Drops without a file list, or made while editing is not possible, are ignored.
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] { Length: > 0 } paths
            || EditablePackFiles() is not { } files)
            return;
        bool shaders = ViewingShaders;
        await RunOperationAsync($"正在导入{PackNoun}…", token => ImportPackPathsAsync(files, shaders, paths, token));
    }

    private async Task ImportPackPathsAsync(LocalPacks files, bool shaders, IEnumerable<string> sources, CancellationToken token)
    {
        int imported = 0;
        var problems = new List<string>();
        try
        {
            foreach (string source in sources)
            {
                // Checked between files, so a cancel stops before the next file and leaves earlier
                // imports in place.
                token.ThrowIfCancellationRequested();
                try
                {
                    await files.ImportAsync(source, shaders, token);
                    imported++;
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
                {
                    // A failing file is recorded by its name, and the loop goes on with the rest.
                    problems.Add(Path.GetFileName(source) + "：" + ErrorText(exception));
                }
            }
        }
        finally
        {
            // Imports land in the active folder; leaving the removed view refreshes by itself.
            if (ViewingRemovedPacks) RemovedPacksCheck.IsChecked = false;
            else RefreshLocalPacks();
        }
        // Only reached without cancellation; a cancel leaves the method after the finally has
        // refreshed the list.
        ShowModResult($"已导入 {imported} 项", problems);
    }

    private void OpenPackFolderClicked(object sender, RoutedEventArgs e)
    {
        if (PackInstance is { } instance)
        {
            var files = GetPackFiles(instance);
            OpenLocation(ViewingRemovedPacks ? files.RemovedDirectory : files.ActiveDirectory);
        }
    }

    private void EnablePacksClicked(object sender, RoutedEventArgs e)
    {
        if (ViewingShaders) return;
        // The predicate skips packs already in the target state, so the count reports only real
        // changes.
        ChangeSelectedPacks("启用", false,
            (directory, _, pack) => PackOptions.SetResourcePackEnabled(directory, pack, true), pack => !pack.Enabled);
    }

    private void DisablePacksClicked(object sender, RoutedEventArgs e)
    {
        if (ViewingShaders) return;
        ChangeSelectedPacks("停用", false,
            (directory, _, pack) => PackOptions.SetResourcePackEnabled(directory, pack, false), pack => pack.Enabled);
    }

    private void MoveUpPacksClicked(object sender, RoutedEventArgs e) => MoveSelectedPack(up: true);

    private void MoveDownPacksClicked(object sender, RoutedEventArgs e) => MoveSelectedPack(up: false);

    private void MoveSelectedPack(bool up)
    {
        // Repeats the button's enabling rules, because the state may have changed since the button
        // was enabled.
        if (ViewingShaders || EditablePackFiles() is null || PackInstance is not { } instance) return;
        LocalPack[] selected = [.. PackList.SelectedItems.Cast<LocalPack>()];
        if (PackMoveTarget(selected, up) is not { } neighbour) return;
        var pack = selected[0];
        string directory = ActiveGameDirectory(instance);
        try
        {
            // The list shows the last options.txt entry first, so moving up means a later index;
            // the delta lands the pack just past its visible neighbour.
            var order = PackOptions.ReadResourcePacks(directory);
            int from = Array.FindIndex(order, entry => PackOptions.Matches(entry, pack.FileName));
            int to = Array.FindIndex(order, entry => PackOptions.Matches(entry, neighbour.FileName));
            // A neighbour that is no longer in options.txt means the shown list is stale.
            if (to < 0) throw new InvalidOperationException("options.txt 已被改动，请刷新后重试。");
            // Example: with order [x, pack, y] and neighbour y for an up move, the delta is 2 - 1
            // = 1, which puts the pack just past y. Hidden entries in between make the delta
            // larger.
            PackOptions.MoveResourcePack(directory, pack.FileName, to - from);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            Status($"无法调整「{pack.FileName}」的顺序。" + ErrorText(exception), true);
            return;
        }
        // The refresh rebuilds _localPacks, so the pack is found again by file name to restore the
        // selection.
        RefreshLocalPacks();
        // Kept selected so the button can be pressed again.
        PackList.SelectedItem = PackList.Items.Cast<LocalPack>().FirstOrDefault(item => item.FileName == pack.FileName);
        Status(up ? $"已上移「{pack.FileName}」，优先级提高。" : $"已下移「{pack.FileName}」，优先级降低。");
    }

    private void MoveOutPacksClicked(object sender, RoutedEventArgs e)
        => ChangeSelectedPacks("移出", false, (_, files, pack) => files.MoveOut(pack));

    private void RestorePacksClicked(object sender, RoutedEventArgs e)
        => ChangeSelectedPacks("恢复", true, (_, files, pack) => files.Restore(pack));

    private void ChangeSelectedPacks(string action, bool removed, Action<string, LocalPacks, LocalPack> change,
        Func<LocalPack, bool>? predicate = null)
    {
        // The action must match the view, so restore only runs on removed packs and the rest only
        // on active ones.
        if (ViewingRemovedPacks != removed || EditablePackFiles() is not { } files || PackInstance is not { } instance) return;
        string directory = ActiveGameDirectory(instance);
        int changed = 0;
        var problems = new List<string>();
        // The selection is copied to an array first, because the refresh at the end replaces the
        // list. A null predicate keeps every selected pack.
        foreach (var pack in PackList.SelectedItems.Cast<LocalPack>().Where(pack => predicate?.Invoke(pack) != false).ToArray())
        {
            try
            {
                // Each pack is tried on its own, so one failure does not stop the others.
                change(directory, files, pack);
                changed++;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                problems.Add(pack.FileName + "：" + ErrorText(exception));
            }
        }
        // Refreshed even when every change failed, so the list matches what is on disk.
        RefreshLocalPacks();
        ShowModResult($"已{action} {changed} 项", problems);
    }

    // ---- 实例工具 ----

    private void OpenFileProvenanceClicked(object sender, RoutedEventArgs e)
    {
        if (Current is not { } item) return;
        // The tool windows are modal and are given the instance's active directory, which may be
        // shared.
        new FileProvenanceWindow(item.Name, ActiveGameDirectory(item)) { Owner = this }.ShowDialog();
    }

    private void OpenUpgradeRadarClicked(object sender, RoutedEventArgs e)
    {
        if (Current is not { } item) return;
        var directory = ActiveGameDirectory(item);
        // The running state and the download setting are passed as callbacks, so the window reads
        // them at each action rather than only once when it opens.
        new UpgradeRadarWindow(item.Name, directory, item.EffectiveLoader, item.Version,
            isGameRunning: () => IsGameDirectoryInUse(directory),
            downloadsAllowed: () => _data.DownloadsAllowed) { Owner = this }.ShowDialog();
    }

    private void OpenContentUpdatesClicked(object sender, RoutedEventArgs e)
    {
        if (Current is not { } item) return;
        var directory = ActiveGameDirectory(item);
        new ContentUpdatesWindow(item.Name, directory, item.Version,
            isGameRunning: () => IsGameDirectoryInUse(directory),
            downloadsAllowed: () => _data.DownloadsAllowed) { Owner = this }.ShowDialog();
    }

    private void OpenConflictScanClicked(object sender, RoutedEventArgs e)
    {
        if (Current is not { } item) return;
        new ModConflictsWindow(item.Name, ActiveGameDirectory(item), item.EffectiveLoader.ToString()) { Owner = this }.ShowDialog();
    }

    private void OpenBisectClicked(object sender, RoutedEventArgs e)
    {
        if (Busy || Current is not { } item) return;
        if (!item.SupportsMods)
        {
            Status("此实例不支持 Mod，无需二分排查。", true);
            return;
        }
        var directory = ActiveGameDirectory(item);
        if (IsGameDirectoryInUse(directory))
        {
            Status("游戏正在运行，请退出后再开始二分排查。", true);
            return;
        }
        int enabledCount;
        // Only mods counted as Active take part in bisection; if there are none, the method stops
        // below.
        try { enabledCount = new LocalMods(directory).Read(false).Count(mod => mod.Active); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            Status("无法读取 Mod 目录。" + ErrorText(exception), true);
            return;
        }
        if (enabledCount == 0)
        {
            Status("此实例没有已启用的 Mod，无需二分排查。", true);
            return;
        }
        // Declared before construction so that the start callback can refer to the window being
        // built.
        BisectWindow? window = null;
        window = new BisectWindow(item.Name, enabledCount,
            start: () => RunBisectAsync(item, directory, window!),
            stop: () => _bisectCts?.Cancel()) { Owner = this };
        window.ShowDialog();
    }

    /// <summary>
    /// Each round enables the planner's half, launches the game and waits for OnGameExited to
    /// hand over (code, crashed); the mods enabled at the start are enabled again at the end.
    /// </summary>
    private async Task RunBisectAsync(GameInstance item, string directory, BisectWindow window)
    {
        // Checked again because time passes between opening the window and pressing start.
        if (Busy || IsGameDirectoryInUse(directory))
        {
            window.ShowResult("游戏正在运行或有操作进行中，请稍后再开始。");
            return;
        }
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        // Stored so the window's stop callback can reach it. The finally block clears it before
        // the using disposes it.
        _bisectCts = cts;
        var mods = new LocalMods(directory);
        _bisectPlanner = null!;
        string result = "";
        bool error = false;
        try
        {
            // The mods active at the start become the planner's full list, and RestoreAll is what
            // gets enabled again afterwards.
            _bisectPlanner = new BisectPlanner(mods.Read(false).Where(mod => mod.Active).Select(mod => mod.FileName).ToArray());
            while (!_bisectPlanner.Finished)
            {
                var keep = _bisectPlanner.NextTest;
                window.ShowStage(_bisectPlanner.StageText,
                    $"本轮启用 {keep.Length}/{_bisectPlanner.All.Count} 个模组。游戏启动后请重现问题，退出游戏即记录本轮结果。");
                // Every mod on disk is switched, so any mod outside this round's half, including
                // one disabled before bisection, is off for the round. Names are compared ignoring
                // case.
                foreach (var mod in mods.Read(false)) mods.SetEnabled(mod, keep.Contains(mod.FileName, StringComparer.OrdinalIgnoreCase));
                // Created before the launch, so an exit reported during the launch is not lost.
                // RunContinuationsAsynchronously keeps the exit handler from running this loop
                // inline.
                var exit = _bisectExit = new TaskCompletionSource<(int, bool)>(TaskCreationOptions.RunContinuationsAsynchronously);
                // Looked up again every round, because the instance may have been edited or
                // removed between rounds.
                var current = _data.Instances.Find(instance => instance.Id == item.Id)
                    ?? throw new InvalidOperationException("实例已被移除。");
                await RunGameAsync(current, true);
                // No tracked process and no exit reported: the launch stopped early (its reason is
                // in the status bar), so there is nothing to wait for.
                if (!exit.Task.IsCompleted && !_running.ContainsKey(item.Id))
                    throw new InvalidOperationException("游戏没有启动，排查已停止。");
                // The wait ends only by exit or by cts. The exit code is ignored, and crashed
                // alone is the verdict.
                var (_, crashed) = await exit.Task.WaitAsync(cts.Token);
                _bisectPlanner.RecordVerdict(crashed);
                // Shows the newest log entry after each verdict.
                window.AppendLog(_bisectPlanner.Log[^1]);
            }
            result = _bisectPlanner.Result;
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            result = "排查已停止。";
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            result = "排查中断。" + ErrorText(exception);
            error = true;
        }
        finally
        {
            // Stopped mid-round: the running game holds its jars, so the restore waits for it.
            if (_bisectExit is { Task.IsCompleted: false } pending && _running.ContainsKey(item.Id))
            {
                window.ShowStage("正在等待游戏退出…", "游戏退出后会还原排查前的模组启用状态。");
                // Waits only on the window lifetime, since cts may already be cancelled; on
                // shutdown the wait ends early and the restore still runs.
                try { await pending.Task.WaitAsync(_lifetime.Token); }
                catch (OperationCanceledException) { }
            }
            _bisectExit = null!;
            _bisectCts = null!;
            // The restore runs whenever a planner was built, whether the run finished, stopped or
            // failed. If the first Read throws, _bisectPlanner stays null and there is nothing to
            // restore.
            if (_bisectPlanner is not null && RestoreBisectMods(mods, _bisectPlanner.RestoreAll) is { } problem)
            {
                result += " " + problem;
                error = true;
            }
            // The Mods page is reloaded because enable states changed on disk.
            RefreshLocalMods();
        }
        window.ShowResult(result);
        Status("二分排查：" + result, error);
    }

    /// <summary>Enables exactly the given mods again; returns what could not be put back.</summary>
    private string? RestoreBisectMods(LocalMods mods, string[] enabled)
    {
        var problems = new List<string>();
        try
        {
            // Every mod is set, not only the listed ones, so mods enabled just for a round are
            // switched off again.
            foreach (var mod in mods.Read(false))
            {
                // Each mod's failure is collected and the rest continue; a failure to read the
                // folder itself is caught outside the loop.
                try { mods.SetEnabled(mod, enabled.Contains(mod.FileName, StringComparer.OrdinalIgnoreCase)); }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    problems.Add(mod.FileName + "：" + ErrorText(exception));
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            problems.Add(ErrorText(exception));
        }
        // Only the first problem is spelled out, after the total; for example, three failures
        // report the count 3 and the first file's error.
        return problems.Count == 0 ? null
            : $"有 {problems.Count} 个模组未能还原启用状态，请在 Mod 页处理。{problems[0]}";
    }
}
