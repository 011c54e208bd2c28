/*
 * Scans the mods of one game directory against a chosen target game version through UpgradeRadar,
 * shows each result as a RadarRowView row, and upgrades one row or all upgradeable rows. The
 * constructor loads the target version list in the background. ScanAsync replaces _report and
 * Rows. ApplyAsync upgrades rows one after another and then rescans. A two-second DispatcherTimer
 * polls the game-running and download-policy callbacks. RefreshPolicyState combines those results
 * with _busy and the report's network flag to enable or disable controls. Closing the window
 * cancels _lifetime, which stops loading, scanning and upgrading.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace IxmeTia;

/// <summary>「升级雷达」窗口。
/// 扫描当前目标目录的 Mod、判断升级可能／可直接安装／不可安装；可一键升级每个可升级项。
/// 升级语义沿用 <see cref="UpgradeRadar"/>（旧文件转移到备份目录）。内容区拆分两块：列表滚动区与底栏（状态 + 完成按钮）始终置底，
/// 状态文本区固定高度、超出时内部滚动。</summary>
public partial class UpgradeRadarWindow : Window
{
    /// <summary>行项的显示用数据包装。</summary>
    public sealed class RadarRowView
    {
        /// <summary>
        /// All rows built from one report get the same networkUnavailable value, taken from
        /// RadarReport.NetworkUnavailable in ScanAsync.
        /// </summary>
        public RadarRowView(RadarRow row, bool networkUnavailable = false)
        {
            Row = row;
            NetworkUnavailable = networkUnavailable;
        }

        public RadarRow Row { get; }

        /// <summary>扫描时网络是否不可用。</summary>
        public bool NetworkUnavailable { get; }

        public string ModName => Row.ModName;
        public string MetaText => "文件名：" + Row.FileName;

        /// <summary>网络不可用时行级状态显示「未判断」，避免在网络已知断开时仍展示 Compatible。</summary>
        public string StatusText => NetworkUnavailable ? "未判断（网络不可用）" : Row.StatusText;
        /// <summary>
        /// Trimming spaces and middle dots drops the joiner when one side is empty: VersionText
        /// "1.0" with an empty TargetText gives "1.0 · ", which becomes "1.0".
        /// </summary>
        public string VersionText => (Row.VersionText + " · " + Row.TargetText).Trim(' ', '·');

        /// <summary>网络不可用时的统一说明文案。</summary>
        public string Note => NetworkUnavailable
            ? "网络不可用，未能核对 Modrinth 来源与目标版本兼容性，请联网后重新扫描。"
            : Row.Note;

        /// <summary>
        /// This flag controls the row's button visibility, and UpgradeOneClicked and
        /// UpgradeAllClicked check it again before upgrading.
        /// </summary>
        public bool CanUpgrade => !NetworkUnavailable && Row.CanUpgrade;
        public Visibility UpgradeVisibility => CanUpgrade ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>
        /// The link is hidden whenever the network was unavailable, even if a URL exists;
        /// OpenProjectClicked itself checks only the URL length.
        /// </summary>
        public Visibility LinkVisibility => NetworkUnavailable || Row.ProjectUrl.Length == 0
            ? Visibility.Collapsed : Visibility.Visible;

        /// <summary>
        /// Each read creates a new brush. An unavailable network uses the same grey as an
        /// unrecognised status.
        /// </summary>
        public Brush StatusBrush => NetworkUnavailable
            ? new SolidColorBrush(Color.FromRgb(163, 177, 165))
            : Row.Status switch
            {
                RadarStatus.Upgradeable => new SolidColorBrush(Color.FromRgb(211, 238, 147)),
                RadarStatus.Compatible => new SolidColorBrush(Color.FromRgb(108, 203, 95)),
                RadarStatus.Unsupported => new SolidColorBrush(Color.FromRgb(255, 153, 164)),
                _ => new SolidColorBrush(Color.FromRgb(163, 177, 165)),
            };
    }

    private readonly string _gameDirectory;
    private readonly LoaderKind _loader;
    /// <summary>
    /// Cancelled in the Closed handler; its token is passed to version loading, scanning and each
    /// upgrade.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Both callbacks are optional: a null game-running callback counts as not running, and a null
    /// download callback counts as allowed.
    /// </summary>
    private readonly System.Func<bool>? _isGameRunning;
    private readonly System.Func<bool>? _downloadsAllowed;
    private readonly DispatcherTimer _policyTimer;
    /// <summary>
    /// True while a scan or upgrade is in progress; ScanAsync and ApplyAsync return at once if it
    /// is set, so they never overlap.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Recomputed by every RefreshPolicyState call, never set directly elsewhere.
    /// </summary>
    private bool _blocked;
    private string _blockedMessage = "";
    /// <summary>
    /// Null until the first successful scan. A failed scan leaves the previous report in place.
    /// </summary>
    private RadarReport? _report;

    /// <summary>行列表（可上下滚动）。</summary>
    public ObservableCollection<RadarRowView> Rows { get; } = [];

    internal UpgradeRadarWindow(string instanceName, string gameDirectory, LoaderKind loader, string currentVersion,
        System.Func<bool>? isGameRunning = null, System.Func<bool>? downloadsAllowed = null)
    {
        InitializeComponent();
        _gameDirectory = gameDirectory;
        _loader = loader;
        _isGameRunning = isGameRunning;
        _downloadsAllowed = downloadsAllowed;
        InstanceNameText.Text = "· " + instanceName;
        LoaderText.Text = $"加载器：{loader} · 当前版本：{currentVersion}";
        RowList.ItemsSource = Rows;
        TargetVersionSelect.IsEditable = true;

        // DispatcherTimer ticks on the UI thread, so RunPolicyCheck can touch controls directly.
        _policyTimer = new DispatcherTimer { Interval = System.TimeSpan.FromSeconds(2) };
        _policyTimer.Tick += (_, _) => RunPolicyCheck();
        Closed += (_, _) =>
        {
            _policyTimer.Stop();
            _lifetime.Cancel();
        };
        // announce: true writes any block message immediately, before the first tick.
        ApplyPolicyState(announce: true);
        _policyTimer.Start();
        // Not awaited; the version list is filled in when it arrives on the UI thread.
        _ = LoadVersionsAsync();
    }

    private void RunPolicyCheck()
    {
        // Exceptions are logged here so that a failing check does not escape the timer's Tick
        // handler.
        try { ApplyPolicyState(announce: false); }
        catch (System.Exception exception) { LauncherDiagnostics.Write("升级雷达刷新下载/运行策略失败", exception); }
    }

    private bool GameRunningNow()
    {
        // == true turns a null result into false, and a throwing callback also counts as not
        // running, so errors never block the window.
        try { return _isGameRunning?.Invoke() == true; }
        catch (System.Exception exception)
        {
            LauncherDiagnostics.Write("升级雷达读取游戏运行状态失败", exception);
            return false;
        }
    }

    private bool DownloadsAllowedNow()
    {
        // != false makes both a null callback and a true result count as allowed; a throwing
        // callback also counts as allowed.
        try { return _downloadsAllowed?.Invoke() != false; }
        catch (System.Exception exception)
        {
            LauncherDiagnostics.Write("升级雷达读取下载策略失败", exception);
            return true;
        }
    }

    private void RefreshPolicyState()
    {
        var gameRunning = GameRunningNow();
        var downloadsAllowed = DownloadsAllowedNow();
        var reasons = new System.Collections.Generic.List<string>();
        if (gameRunning) reasons.Add("请先退出游戏后再修改游戏文件");
        if (!downloadsAllowed) reasons.Add("当前下载策略禁止联网下载，可在 设置 → 下载与资源 调整");
        // When both limits apply, the reasons are joined with "；" into one message ending in "。".
        _blocked = reasons.Count > 0;
        _blockedMessage = _blocked ? string.Join("；", reasons) + "。" : "";

        var networkUnavailable = _report?.NetworkUnavailable == true;
        // Mutating needs no block, a network-verified report and no running operation; scanning
        // only needs no running operation.
        var canMutate = !_blocked && !networkUnavailable && !_busy;
        ScanButton.IsEnabled = !_busy;
        // With a null report, the lifted comparison null > 0 is false, so the button stays
        // disabled.
        UpgradeAllButton.IsEnabled = canMutate && _report?.UpgradeableCount > 0;
        // Disabling the list also disables the per-row upgrade and link buttons inside it.
        RowList.IsEnabled = canMutate;
    }

    private void ApplyPolicyState(bool announce)
    {
        // The old value is captured before refreshing, so that a change from blocked to unblocked
        // can be announced once.
        var wasBlocked = _blocked;
        RefreshPolicyState();
        if (_blocked)
        {
            // While blocked, every tick rewrites any other status text, so scan hints are replaced
            // by the block message within two seconds.
            if (announce || StatusText.Text != _blockedMessage)
                StatusText.Text = _blockedMessage;
        }
        else if (wasBlocked)
        {
            StatusText.Text = "限制已解除，现在可以继续升级 Mod。";
        }
    }

    /// <summary>
    /// Reads the callbacks again right before modifying files instead of relying on the last timer
    /// tick.
    /// </summary>
    private bool EnsureCanModifyNow()
    {
        RefreshPolicyState();
        if (_report?.NetworkUnavailable == true)
        {
            StatusText.Text = "网络不可用，请联网后重试。";
            return false;
        }
        if (!_blocked)
            return true;
        StatusText.Text = _blockedMessage;
        return false;
    }

    private async System.Threading.Tasks.Task LoadVersionsAsync()
    {
        string[] versions;
        try
        {
            // Task.Run keeps the lookup off the UI thread; the await resumes on the UI thread, so
            // adding items is done there.
            versions = await System.Threading.Tasks.Task.Run(
                () => UpgradeRadar.GetTargetVersionsAsync(_lifetime.Token), _lifetime.Token);
        }
        catch (System.OperationCanceledException)
        {
            return;
        }
        foreach (var version in versions)
            TargetVersionSelect.Items.Add(version);
        if (TargetVersionSelect.Items.Count > 0)
        {
            TargetVersionSelect.SelectedIndex = 0;
            return;
        }
        // 版本列表取不到：开放手填目标版本
        TargetVersionSelect.IsEditable = true;
        // Only reached when no versions were returned, either from an empty result or because the
        // lookup found none.
        SummaryText.Text = "版本列表获取失败，请手动输入目标版本。";
        RefreshPolicyState();
        StatusText.Text = _blocked
            ? _blockedMessage
            : "版本列表获取失败，请手动输入目标版本，然后点「扫描」。";
        // Forced off after the refresh, because no scan has produced anything upgradeable yet.
        UpgradeAllButton.IsEnabled = false;
    }

    private async System.Threading.Tasks.Task ScanAsync()
    {
        // A scan request made while another scan or an upgrade is running is dropped, not queued.
        if (_busy) return;
        // Reads Text rather than SelectedItem, so a hand-typed version is also used.
        var target = TargetVersionSelect.Text.Trim();
        if (target.Length == 0)
        {
            StatusText.Text = "请选择或输入目标游戏版本。";
            return;
        }
        _busy = true;
        RefreshPolicyState();
        StatusText.Text = "正在扫描并对齐 Modrinth（目标 " + target + "）…";
        try
        {
            _report = await System.Threading.Tasks.Task.Run(
                () => UpgradeRadar.AnalyzeAsync(_gameDirectory, _loader, target, _lifetime.Token), _lifetime.Token);
            // Rows are cleared only after the analysis returns, so a failed scan keeps the
            // previous list on screen.
            Rows.Clear();
            var networkUnavailable = _report.NetworkUnavailable;
            foreach (var row in _report.Rows)
                Rows.Add(new RadarRowView(row, networkUnavailable));
            SummaryText.Text = _report.Summary;
            if (networkUnavailable)
            {
                // 网络无法访问时必须明确提示验证结果不完整，而不是把列表误导性地显示成「已完成验证」。
                StatusText.Text = "网络不可用，无法核对 Mod 来源与目标版本兼容性；列表已保留，请联网后点「扫描」重试。";
            }
            else
            {
                StatusText.Text = _report.Rows.Length == 0
                    ? "mods 目录为空。"
                    : "「不支持目标版本」的项目建议打开项目页寻找替代或暂时禁用。";
                // An active block takes priority over the informational hint.
                if (_blocked)
                    StatusText.Text = _blockedMessage;
            }
        }
        catch (System.OperationCanceledException)
        {
            // 窗口关闭中止扫描：忽略。
        }
        catch (System.Exception exception) when (exception is System.IO.IOException
            or System.UnauthorizedAccessException
            or System.IO.InvalidDataException)
        {
            StatusText.Text = "扫描失败：" + exception.Message;
        }
        finally
        {
            // Runs on success, cancellation and handled failure alike, so the scan button is
            // always re-enabled.
            _busy = false;
            RefreshPolicyState();
        }
    }

    /// <summary>
    /// Both handlers discard the task; ScanAsync handles its expected exceptions itself.
    /// </summary>
    private void TargetChanged(object sender, RoutedEventArgs e) => _ = ScanAsync();
    private void ScanClicked(object sender, RoutedEventArgs e) => _ = ScanAsync();

    private async void UpgradeOneClicked(object sender, RoutedEventArgs e)
    {
        // Each row's button has the row view as its DataContext; CanUpgrade is checked again
        // because the view may be stale.
        if (sender is FrameworkElement { DataContext: RadarRowView view } && view.CanUpgrade)
            await ApplyAsync([view.Row]);
    }

    private async void UpgradeAllClicked(object sender, RoutedEventArgs e)
    {
        // Takes a snapshot as an array, because the rescan after the upgrade replaces the contents
        // of Rows.
        var rows = Rows.Where(view => view.CanUpgrade).Select(view => view.Row).ToArray();
        if (rows.Length == 0) return;
        await ApplyAsync(rows);
    }

    private async System.Threading.Tasks.Task ApplyAsync(RadarRow[] rows)
    {
        if (_busy) return;
        // The busy check comes first, so a request made during a running operation does not
        // overwrite the status text.
        if (!EnsureCanModifyNow()) return;
        _busy = true;
        RefreshPolicyState();
        var succeeded = 0;
        try
        {
            // Rows are upgraded one at a time, and a failing row does not stop the rest.
            for (var index = 0; index < rows.Length; index++)
            {
                StatusText.Text = $"正在升级（{index + 1}/{rows.Length}）：{rows[index].ModName}…";
                try
                {
                    var fileName = await UpgradeRadar.UpgradeAsync(rows[index], _gameDirectory, _lifetime.Token);
                    succeeded++;
                    StatusText.Text = "已下载 " + fileName + "。";
                }
                catch (System.OperationCanceledException) when (_lifetime.IsCancellationRequested)
                {
                    // 窗口关闭中止升级：不再继续其余项目。
                    return;
                }
                catch (System.Exception exception) when (exception is System.IO.IOException
                    or System.UnauthorizedAccessException or System.IO.InvalidDataException
                    or HttpRequestException or System.OperationCanceledException)
                {
                    // An OperationCanceledException caught here did not come from closing the
                    // window, so it counts as a failure for this row and the loop continues.
                    StatusText.Text = "升级「" + rows[index].ModName + "」失败：" + exception.Message;
                }
            }
            // Replaces the last per-row message; for example, three rows with one failure give "成功
            // 2 / 3".
            StatusText.Text = $"升级完成：成功 {succeeded} / {rows.Length}（旧文件已备份到 .ixmetia-mod-backup）。";
        }
        finally
        {
            // _busy is cleared first so the rescan is not skipped by its own guard. After a close,
            // the rescan sees the cancelled token and ends through its cancellation catch.
            _busy = false;
            await ScanAsync();
        }
    }

    private void OpenProjectClicked(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: RadarRowView view } && view.Row.ProjectUrl.Length > 0)
        {
            // UseShellExecute lets the shell open the URL with its default handler.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(view.Row.ProjectUrl) { UseShellExecute = true }); }
            catch (System.Exception exception) when (exception is System.ComponentModel.Win32Exception
                or System.InvalidOperationException)
            { StatusText.Text = "打开链接失败：" + exception.Message; }
        }
    }

    private void CopyClicked(object sender, RoutedEventArgs e)
    {
        // Before the first successful scan there is nothing to copy, and no message is shown.
        if (_report is null) return;
        if (_report.NetworkUnavailable)
        {
            StatusText.Text = "网络不可用，报告暂不可用，请联网后重新扫描。";
            return;
        }
        try
        {
            // Clipboard.SetText can throw ExternalException when the clipboard is held by another
            // process; the user can simply retry.
            Clipboard.SetText(UpgradeRadar.Describe(_report));
            StatusText.Text = "升级雷达报告已复制到剪贴板。";
        }
        catch (System.Runtime.InteropServices.ExternalException)
        {
            StatusText.Text = "复制失败，请重试。";
        }
    }

    /// <summary>
    /// Closing raises Closed, which stops the policy timer and cancels any running work.
    /// </summary>
    private void CloseClicked(object sender, RoutedEventArgs e) => Close();
}
