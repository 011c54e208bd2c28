/*
 * Lists the resource packs, shaders and data packs found in a game directory with their update
 * status, and lets the user update one pack or all of them. Two optional callbacks, one for
 * whether the game is running and one for whether downloads are allowed, decide whether files may
 * be changed. A two-second timer re-reads them, and RefreshPolicyState combines the result with
 * the shared _busy flag to enable or disable the controls. Checks and updates go through
 * ContentUpdates, and every update batch ends with a fresh check so the rows show the new files.
 * Closing the window stops the timer and cancels _lifetime, which aborts any running check or
 * download.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;

namespace IxmeTia;

/// <summary>
/// 内容更新窗口：检查资源包、光影与数据包的更新（Modrinth 搜索匹配），
/// 下载新文件并备份旧文件。
/// </summary>
public partial class ContentUpdatesWindow : Window
{
    private readonly string _gameDirectory;
    private readonly string _gameVersion;
    private readonly Func<bool>? _isGameRunning;
    private readonly Func<bool>? _downloadsAllowed;
    private readonly DispatcherTimer _policyTimer;
    /// <summary>
    /// Cancelled when the window closes; its token goes to every check and apply call.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Set while a check or update runs; it disables the list and makes overlapping CheckAsync or
    /// ApplyAsync calls return at once.
    /// </summary>
    private bool _busy;
    private bool _blocked;
    private string _blockedMessage = "";
    /// <summary>
    /// True when the last check found at least one row with an update; only then can Update All be
    /// enabled.
    /// </summary>
    private bool _hasUpdates;

    public ObservableCollection<ContentRow> Rows { get; } = [];

    internal ContentUpdatesWindow(string instanceName, string gameDirectory, string gameVersion,
        Func<bool>? isGameRunning = null, Func<bool>? downloadsAllowed = null)
    {
        InitializeComponent();
        _gameDirectory = gameDirectory;
        _gameVersion = gameVersion;
        _isGameRunning = isGameRunning;
        _downloadsAllowed = downloadsAllowed;
        InstanceNameText.Text = "· " + instanceName;
        ContentList.ItemsSource = Rows;
        _policyTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _policyTimer.Tick += (_, _) => RunPolicyCheck();
        Closed += (_, _) => { _policyTimer.Stop(); _lifetime.Cancel(); };
        // Runs once with announce set so a block reason is shown right away instead of after the
        // first tick.
        ApplyPolicyState(announce: true);
        _policyTimer.Start();
        _ = CheckAsync();
    }

    private void RunPolicyCheck()
    {
        try { ApplyPolicyState(announce: false); }
        catch (Exception ex) { LauncherDiagnostics.Write("内容更新窗口刷新下载/运行策略失败", ex); }
    }

    private bool GameRunningNow()
    {
        // A missing callback, or one that throws, counts as the game not running.
        try { return _isGameRunning?.Invoke() == true; }
        catch (Exception ex) { LauncherDiagnostics.Write("内容更新窗口读取游戏运行状态失败", ex); return false; }
    }

    private bool DownloadsAllowedNow()
    {
        // Only an explicit false blocks downloads; a missing callback or one that throws counts as
        // allowed.
        try { return _downloadsAllowed?.Invoke() != false; }
        catch (Exception ex) { LauncherDiagnostics.Write("内容更新窗口读取下载策略失败", ex); return true; }
    }

    private void RefreshPolicyState()
    {
        var gameRunning = GameRunningNow();
        var downloadsAllowed = DownloadsAllowedNow();
        var reasons = new List<string>();
        if (gameRunning) reasons.Add("请先退出游戏后再修改游戏文件");
        if (!downloadsAllowed) reasons.Add("当前下载策略禁止联网下载，可在 设置 → 下载与资源 调整");
        _blocked = reasons.Count > 0;
        // With the game running and downloads disallowed, both reasons are joined by a full-width
        // semicolon into one message ending in a full stop.
        _blockedMessage = _blocked ? string.Join("；", reasons) + "。" : "";
        var canEdit = !_blocked && !_busy;
        // Checking does not change files, so the check button depends only on _busy, while the
        // update controls also require that nothing is blocked.
        CheckButton.IsEnabled = !_busy;
        UpdateAllButton.IsEnabled = canEdit && _hasUpdates;
        ContentList.IsEnabled = canEdit;
    }

    private void ApplyPolicyState(bool announce)
    {
        var wasBlocked = _blocked;
        RefreshPolicyState();
        if (_blocked)
        {
            // While blocked, each tick replaces any other status text with the block message; the
            // comparison only skips assigning the same text again.
            if (announce || StatusText.Text != _blockedMessage) StatusText.Text = _blockedMessage;
        }
        else if (wasBlocked)
        {
            // Shown once, on the change from blocked to unblocked, not on every unblocked tick.
            StatusText.Text = "限制已解除，现在可以继续更新内容。";
        }
    }

    private bool EnsureCanModifyNow()
    {
        // Re-reads the callbacks instead of trusting the last tick, because the state may have
        // changed within the two-second interval.
        RefreshPolicyState();
        if (!_blocked) return true;
        StatusText.Text = _blockedMessage;
        return false;
    }

    private async Task CheckAsync()
    {
        if (_busy) return;
        _busy = true;
        RefreshPolicyState();
        StatusText.Text = _blocked ? _blockedMessage : "正在检查更新（Modrinth 搜索匹配）…";
        try
        {
            // The check runs on a thread-pool thread; the await resumes on the UI thread, where
            // Rows and the text controls are updated.
            var rows = await Task.Run(() => ContentUpdates.CheckAsync(_gameDirectory, _gameVersion, _lifetime.Token), _lifetime.Token);
            Rows.Clear();
            foreach (var row in rows) Rows.Add(new ContentRow(row));
            SummaryText.Text = ContentUpdates.Describe(rows);
            _hasUpdates = rows.Any(r => r.HasUpdate);
            if (_blocked) StatusText.Text = _blockedMessage;
            else StatusText.Text = rows.Length == 0
                ? "把资源包、光影或数据包放进对应目录后点「检查更新」。"
                : "更新会下载新文件并把旧文件备份到 .ixmetia-content-backup。";
        }
        catch (OperationCanceledException) { return; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            StatusText.Text = "检查失败：" + ex.Message;
        }
        finally
        {
            // Cleared in finally so a failed check does not leave the window stuck busy.
            _busy = false;
            RefreshPolicyState();
        }
    }

    private void CheckClicked(object sender, RoutedEventArgs e) => _ = CheckAsync();

    private async void UpdateOneClicked(object sender, RoutedEventArgs e)
    {
        // The clicked button's DataContext is the ContentRow of its list item.
        if (sender is FrameworkElement element && element.DataContext is ContentRow row && row.Update is { } update)
            await ApplyAsync([update]);
    }

    private async void UpdateAllClicked(object sender, RoutedEventArgs e)
    {
        var updates = Rows.Where(r => r.Update is { HasUpdate: true }).Select(r => r.Update!).ToArray();
        if (updates.Length == 0) return;
        await ApplyAsync(updates);
    }

    private async Task ApplyAsync(ContentUpdateRow[] updates)
    {
        if (_busy || updates.Length == 0) return;
        // The policy is checked once, before the batch, not before each item.
        if (!EnsureCanModifyNow()) return;
        _busy = true;
        RefreshPolicyState();
        var succeeded = 0;
        try
        {
            for (var index = 0; index < updates.Length; index++)
            {
                StatusText.Text = $"正在更新（{index + 1}/{updates.Length}）…";
                try
                {
                    // Items are applied one after another; a failed item is reported and the loop
                    // goes on with the next.
                    var name = await ContentUpdates.ApplyAsync(updates[index], _gameDirectory, _lifetime.Token);
                    succeeded++;
                    StatusText.Text = $"已下载 {name}。";
                }
                catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { return; }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException
                                              or HttpRequestException or OperationCanceledException)
                {
                    // A cancellation not caused by closing the window, such as a timeout, is
                    // reported as a failure of this item only.
                    StatusText.Text = $"更新「{updates[index].Pack.FileName}」失败：{ex.Message}";
                }
            }
            StatusText.Text = $"更新完成：成功 {succeeded} / {updates.Length}。";
        }
        finally
        {
            // _busy must be cleared first, or the guard in CheckAsync would skip the refresh.
            _busy = false;
            await CheckAsync();
        }
    }

    private void OpenFolderClicked(object sender, RoutedEventArgs e)
    {
        try
        {
            Directory.CreateDirectory(_gameDirectory);
            // The resource pack folder is opened through the shell; a failure is shown in the
            // status line.
            Process.Start(new ProcessStartInfo
            {
                FileName = ContentUpdates.Folder(_gameDirectory, ContentPackKind.ResourcePack),
                UseShellExecute = true,
            });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            StatusText.Text = "打开目录失败：" + ex.Message;
        }
    }

    private void CloseClicked(object sender, RoutedEventArgs e) => Close();

    /// <summary>一行展示：匹配到的项目就写在名字下面，便于核对别装反。</summary>
    public sealed class ContentRow(ContentUpdateRow update)
    {
        public ContentUpdateRow Update { get; } = update;
        public string KindText => Update.Pack.KindText;
        public string FileName => Update.Pack.FileName;
        public string MetaText => Update.Pack.SizeText + " · " + Update.StatusText;
        /// <summary>
        /// Falls back to the matched project title, then to a placeholder, when the pack has no
        /// description of its own.
        /// </summary>
        public string Description => string.IsNullOrEmpty(Update.Pack.Description)
            ? (string.IsNullOrEmpty(Update.MatchedTitle) ? "无描述" : "匹配项目：" + Update.MatchedTitle)
            : Update.Pack.Description;
        public bool CanUpdate => Update.HasUpdate;
        /// <summary>
        /// Hides the update button for rows with no update.
        /// </summary>
        public Visibility UpdateVisibility => CanUpdate ? Visibility.Visible : Visibility.Collapsed;
        public string ButtonText => Update.HasUpdate ? "更新" : "已是最新";
    }
}
